/*
 * Wraps the kitchen server's HTTP endpoints as typed calls, one interface and client per area:
 * settings, ping, pause and boost control, orders and menu. Every client goes through the base
 * class, which opens a fresh RestClient on the config's Server for each call, adds the Token
 * header and attaches a JSON body only when one is given. GET calls return the response with its
 * body deserialized into the requested type. POST calls return the bare response. No call checks
 * the status; the caller reads it from the returned response.
 */
using System.Collections.Generic;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using Clients.EvoKitchen.Models.Nomenclature;
using Clients.EvoKitchen.Models.Params;
using RestSharp;

namespace Clients.EvoKitchen.Interfaces
{
    public interface ISettingsClient
    {
        RestResponse<KitchenSettings> GetSettings();
    }

    public interface IPingClient
    {
        RestResponse SendPing();
    }

    public interface IControlClient
    {
        RestResponse<ControlStatus> GetStatus();
        RestResponse Pause(int minutes);
        RestResponse Resume();
        RestResponse Boost(int minutes, float ratio);
        RestResponse UnBoost();
    }

    public interface IOrdersClient
    {
        RestResponse SendOrders(OrdersParam orders);
    }

    public interface INomenclatureClient
    {
        RestResponse SendCategories(List<Category> categories);
        RestResponse SendItems(List<Item> items);
    }
}

namespace Clients.EvoKitchen.Clients
{
    /// <summary>Calls the kitchen server at the config's Server, naming the point by its Token.</summary>
    public abstract class EvoKitchenClient
    {
        /// <summary>
        /// Kept by reference and read at every call, so a change to Server or Token on this same
        /// config object takes effect on the next request.
        /// </summary>
        private readonly EvoKitchenConfig _evoKitchenConfig;

        protected EvoKitchenClient(EvoKitchenConfig evoKitchenConfig) => _evoKitchenConfig = evoKitchenConfig;

        /// <summary>
        /// The response is returned as is, whatever its status, and the caller must check it.
        /// </summary>
        protected RestResponse Execute(string resource, Method method, object body = null)
        {
            // Each call opens its own client and disposes it on return, so no connection or cookie
            // state is kept between calls.
            using var client = new RestClient(_evoKitchenConfig.Server);
            return client.Execute(CreateRequest(resource, method, body));
        }

        /// <summary>
        /// Sends no body, so it serves only the GET endpoints. The response's Data holds the body
        /// deserialized as T.
        /// </summary>
        protected RestResponse<T> Execute<T>(string resource, Method method)
        {
            using var client = new RestClient(_evoKitchenConfig.Server);
            return client.Execute<T>(CreateRequest(resource, method, null));
        }

        private RestRequest CreateRequest(string resource, Method method, object body)
        {
            // A null Token still sends the header, with an empty value.
            var request = new RestRequest(resource, method).AddHeader("Token", _evoKitchenConfig.Token ?? "");
            // With no body, as for SendPing, Resume and UnBoost, the POST goes out without
            // content.
            return body == null ? request : request.AddJsonBody(body);
        }
    }

    public sealed class SettingsClient : EvoKitchenClient, ISettingsClient
    {
        public SettingsClient(EvoKitchenConfig evoKitchenConfig) : base(evoKitchenConfig) { }

        public RestResponse<KitchenSettings> GetSettings() => Execute<KitchenSettings>("api/settings", Method.Get);
    }

    public sealed class PingClient : EvoKitchenClient, IPingClient
    {
        public PingClient(EvoKitchenConfig evoKitchenConfig) : base(evoKitchenConfig) { }

        public RestResponse SendPing() => Execute("api/ping", Method.Post);
    }

    public sealed class ControlClient : EvoKitchenClient, IControlClient
    {
        public ControlClient(EvoKitchenConfig evoKitchenConfig) : base(evoKitchenConfig) { }

        public RestResponse<ControlStatus> GetStatus() => Execute<ControlStatus>("api/point/status", Method.Get);

        /// <summary>
        /// The anonymous object's member name becomes the JSON key, so Pause(15) posts
        /// {"minutes":15}.
        /// </summary>
        public RestResponse Pause(int minutes) => Execute("api/point/pause", Method.Post, new { minutes });

        public RestResponse Resume() => Execute("api/point/resume", Method.Post);

        /// <summary>
        /// Boost(30, 1.5f) posts a body with minutes 30 and ratio 1.5.
        /// </summary>
        public RestResponse Boost(int minutes, float ratio) => Execute("api/point/boost", Method.Post, new { minutes, ratio });

        public RestResponse UnBoost() => Execute("api/point/unboost", Method.Post);
    }

    public sealed class OrdersClient : EvoKitchenClient, IOrdersClient
    {
        public OrdersClient(EvoKitchenConfig evoKitchenConfig) : base(evoKitchenConfig) { }

        /// <summary>
        /// The whole OrdersParam is serialized, both its Orders list and its ExecutionId.
        /// </summary>
        public RestResponse SendOrders(OrdersParam orders) => Execute("api/orders", Method.Post, orders);
    }

    public sealed class NomenclatureClient : EvoKitchenClient, INomenclatureClient
    {
        public NomenclatureClient(EvoKitchenConfig evoKitchenConfig) : base(evoKitchenConfig) { }

        /// <summary>
        /// The list is serialized as a JSON array in the body, and an empty list posts an empty
        /// array.
        /// </summary>
        public RestResponse SendCategories(List<Category> categories) => Execute("api/menu/categories", Method.Post, categories);

        public RestResponse SendItems(List<Item> items) => Execute("api/menu/items", Method.Post, items);
    }
}
