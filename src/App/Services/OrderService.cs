/*
 * Sends order snapshots to the kitchen server and retries when no connection can be made.
 * TrySendOrders converts every order through the conversion service, packs them with a fresh
 * execution id into one OrdersParam and runs SendOrders under a Polly policy. SendOrders turns a
 * response with status code 0 into a TimeoutException, so only that case is retried; other
 * failures are logged and end the attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models.Order;
using Clients.EvoKitchen.Models.Params;
using Plugin.App.Interfaces;
using Polly;
using Resto.Front.Api.Data.Orders;
using RestSharp;
using Serilog;

namespace Plugin.App.Services
{
    /// <inheritdoc cref="IOrderService"/>
    public sealed class OrderService : IOrderService
    {
        private readonly IOrdersClient _ordersClient;
        private readonly IOrderConvertationService _orderConvertationService;
        private readonly ILogger _logger;

        public OrderService(IOrdersClient ordersClient, IOrderConvertationService orderConvertationService,
                            ILogger logger)
        {
            _ordersClient = ordersClient;
            _orderConvertationService = orderConvertationService;
            _logger = logger;
        }

        /// <summary>
        /// Метод пытается выполнить запрос на отправку заказов, и при неудаче записывает это
        /// </summary>
        /// <param name="orders">Список заказов</param>
        private RestResponse SendOrders(OrdersParam orders)
        {
            RestResponse response = null;
            try
            {
                _logger.Information("Attempt to send list of order versions");
                response = _ordersClient.SendOrders(orders);
                // 204 No Content is the only status logged as success here, but the caller's
                // result still comes from IsSuccessful.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    _logger.Information("Attempt has a successful response to sent orders");
                }
                else
                {
                    // RestSharp reports status 0 when no HTTP response arrived. Throwing
                    // TimeoutException here is what lets the retry policy in TrySendOrders repeat
                    // the request.
                    if ((int)response.StatusCode == 0)
                    {
                        throw new TimeoutException("Не удалось установить соединение с сервером");
                    }
                    _logger.Error("Attempt to send orders has an unsuccessful response: {ErrorMessage}",
                                  response.ErrorMessage);
                }

                return response;
            }
            catch (TimeoutException)
            {
                // Rethrown so the retry policy sees it instead of the general catch below.
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are logged and do not trigger a retry.
                _logger.Error(e, "Error while trying to send orders: {ErrorMessage}", e.Message);
                return response;
            }
        }

        /// <summary>
        /// Метод переделывает заказы в KPTOrder, формирует OrdersParam и отправляет на сервер.
        /// </summary>
        /// <param name="orders">Список заказов</param>
        /// <returns>True, если смогли отправить заказы на сервер. False, если нет</returns>
        public bool TrySendOrders(List<IOrder> orders)
        {
            // Created once per call, so every retry of this batch sends the same execution id.
            var executionId = Guid.NewGuid();
            List<OrderSummary> convertedOrders = orders.Select(order => _orderConvertationService.ConvertToKPTOrder(order))
                                                       .ToList();
            var param = new OrdersParam(convertedOrders, executionId);
            // Two retries with 20 seconds between them, so at most three requests and about 40
            // seconds of waiting.
            var policyBuilder = Policy.Handle<TimeoutException>()
                                      .WaitAndRetry(2, (retryAttempt) => TimeSpan.FromSeconds(20),
                                                    (ex, timeSpan, retryNumber, context) =>
                                                        _logger.Information("Order sending failed. " +
                                                                            "ErrorType={ErrorType}. ErrorMessage={ErrorMessage}. " +
                                                                            "Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}.",
                                                                            ex.GetType(), ex.Message, timeSpan,
                                                                            retryNumber));
            try
            {
                var response = policyBuilder.Execute(() => SendOrders(param));
                // A non-2xx status returned by SendOrders gives false without a retry.
                return response.IsSuccessful;
            }
            catch (TimeoutException e)
            {
                // Reached when the third attempt also gets no response.
                _logger.Error("Order sending failed with TimeoutException, error message: {ErrorMessage}", e.Message);
                return false;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Order sending failed with error message: {ErrorMessage}", e.Message);
                return false;
            }
        }
    }
}
