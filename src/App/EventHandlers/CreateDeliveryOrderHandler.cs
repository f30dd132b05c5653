/*
 * Watches order notifications for newly inserted orders and, for delivery orders, sets the
 * delivery duration and cleans the comment. The constructor subscribes OnOrderCreated to inserts
 * only. Each event is moved to a pool thread that waits five seconds and passes delivery orders to
 * OnDeliveryOrderCreated. That method takes the duration in minutes from the order's external data
 * under the key duration, or else from a single %duration:N% marker in the comment. Under a retry
 * policy it then re-reads the order, changes its duration, re-reads it again and writes the
 * comment with the marker removed. Dispose ends the subscription.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using Polly;

namespace Plugin.App.EventHandlers
{
    /// <summary>
    /// Обработчик создания заказов
    /// </summary>
    [Precreation]
    public sealed class CreateDeliveryOrderHandler : IEventsHandler
    {
        //Отписываемся при выгрузке
        private readonly IDisposable _subscription;

        private readonly INotificationService _notificationService;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        public CreateDeliveryOrderHandler(INotificationService notificationService, IOperationService operationService,
                                          ICredentials credentials, ILogger logger)
        {
            _notificationService = notificationService;
            _operationService = operationService;
            _credentials = credentials;
            _logger = logger;
            // Only Insert events pass the filter; edits and deletions of existing orders are
            // ignored.
            _subscription = new CompositeDisposable(
                _notificationService.OrderChanged
                                    .Where(item => item.EventType == EntityEventType.Insert)
                                    .Subscribe(OnOrderCreated));
        }

        private void OnOrderCreated(EntityChangedEventArgs<IOrder> arg)
        {
            // Work runs on a pool thread, so the wait and the retries below do not block the
            // thread delivering notifications. Exceptions are logged inside because nothing awaits
            // the task.
            Task.Run(() =>
            {
                try
                {
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                    // Hall orders and other non-delivery orders are dropped here.
                    if (arg.Entity is IDeliveryOrder deliveryOrder)
                    {
                        OnDeliveryOrderCreated(deliveryOrder);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }
            });
        }

        private void OnDeliveryOrderCreated(IDeliveryOrder deliveryOrder)
        {
            try
            {
                int duration = 0;
                _logger.Information("Принят заказ доставки {OrderNumber}:{OrderId}. Origin name:{OriginName}. Comment: {Comment}.",
                                    deliveryOrder.Number, deliveryOrder.Id, deliveryOrder.OriginName, deliveryOrder.Comment);
                string durationStr = _operationService.TryGetOrderExternalDataByKey(deliveryOrder, "duration");
                // Empty external data falls through to the comment, and so does a value that
                // parses to 0. A value that is present but non-numeric stops processing without
                // looking at the comment.
                if (!String.IsNullOrEmpty(durationStr) && (!Int32.TryParse(durationStr, out duration)))
                {
                    _logger.Error("Не удалось получить числовое значение duration: {DurationStr}", durationStr);
                    return;
                }

                //Получение очищенного коммента
                string newComment = deliveryOrder.Comment ?? String.Empty;
                if (duration == 0)
                {
                    string comment = deliveryOrder.Comment ?? "";
                    System.Text.RegularExpressions.Regex regex =
                        new System.Text.RegularExpressions.Regex("(%(duration):\\d*%)");
                    System.Text.RegularExpressions.MatchCollection matches = regex.Matches(comment);
                    // Exactly one marker is required; none or several leave duration at 0 and the
                    // order untouched.
                    if (matches.Count == 1)
                    {
                        newComment = comment.Replace(matches[0].Value, "");
                        // Example: removing the percent signs and the duration: prefix from
                        // %duration:45% leaves 45, read as minutes. For %duration:% the string is
                        // empty, the parse fails and duration stays 0.
                        if (!Int32.TryParse(matches[0].Value.Replace("%", "").Replace("duration:", ""), out duration))
                        {
                            _logger.Error("Не удалось получить числовое значение duration: {DurationStr}", matches[0].Value);
                        }
                    }
                    else
                    {
                        _logger.Information("В коментарии заказа {OrderNumber}:{OrderId} не найдена нужная строка.",
                                            deliveryOrder.Number, deliveryOrder.Id);
                    }
                }

                // Zero means neither source gave a usable duration, so nothing is changed.
                if (duration == 0)
                {
                    return;
                }

                //Включили retry
                //Меняем комментарий для базы сервера на бэке и duration для интеграций и коментарий  
                var policy = Polly.Policy.Handle<EntityAlreadyInUseException>().Or<EntityModifiedException>()
                                  .WaitAndRetry(20,
                                                item => TimeSpan.FromSeconds(5),
                                                (ex, timeSpan, retryNumber, context) =>
                                                    _logger.Information("Change delivery duration failed. " +
                                                                        "ErrorType={ErrorType}. ErrorMessage={ErrorMessage}. " +
                                                                        "Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}.",
                                                                        ex.GetType(), ex.Message, timeSpan, retryNumber));
                policy.Execute(() =>
                {
                    // The value is in minutes, e.g. 45 gives a 45-minute delivery duration.
                    TimeSpan newDuration = TimeSpan.FromMinutes(duration);
                    //Получаем заказ, работаем непосредственно с полученным
                    deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                    _operationService.ChangeDeliveryDuration(newDuration, deliveryOrder, _credentials);
                    //Обновляем актуальный заказ и обновляем коммент
                    deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                    _operationService.ChangeDeliveryComment(newComment, deliveryOrder, _credentials);
                    _logger.Information("Для заказа {OrderNumber}:{OrderId} применен новый Duration: {Duration}",
                                        deliveryOrder.Number, deliveryOrder.Id, newDuration);
                });
            }
            catch (Exception e)
            {
                // Failures that outlast the retries, or any other exception, end here with the
                // order's number and id logged.
                _logger.Error(e, "В коментарии заказа {OrderNumber}:{OrderId} не найдена нужная строка. Ошибка: {ErrorMessage}",
                              deliveryOrder.Number, deliveryOrder.Id, e.Message);
            }
        }

        /// <summary>
        /// Отписываемся от события
        /// </summary>
        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
