using System;
using System.Text.RegularExpressions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Helpers
{
    /// <summary>
    /// Хелпер, проверяет актуальный duration заказа
    /// </summary>
    static class OrderDurationHelper
    {
        /// <summary>
        /// Проверяем, совпадает ли duration доплнительных параметров
        /// и duration свойства доставки
        /// </summary>
        /// <param name="order">Объект заказа с доставкой</param>
        /// <param name="operationService">Сервис операций</param>
        /// <param name="logger">Логгер</param>
        /// <returns>True если всё хорошо, duration актуален</returns>
        public static bool IsActualDurationCorrect(IDeliveryOrder order, IOperationService operationService,
                                                   ILogger logger)
        {
            // The "duration" external data value takes precedence. The order comment is read only
            // when that value is null or empty.
            string durationStr = operationService.TryGetOrderExternalDataByKey(order, "duration");
            if (!String.IsNullOrEmpty(durationStr))
            {
                /*Совпадают или НЕ совпадают
                 *Не совпадают - надо менять*/
                if (Int32.TryParse(durationStr, out int duration))
                {
                    // The value is in minutes: "45" gives 45 minutes, which must equal
                    // order.Duration exactly.
                    TimeSpan actualDuration = TimeSpan.FromMinutes(duration);
                    return actualDuration == order.Duration;
                }
                else
                {
                    // An unparsable value is logged and counted as correct, so no change follows
                    // from it.
                    logger.Error("Не удалось получить числовое значение, duration: {DurationStr}", durationStr);
                    return true;
                }
            }
            else
            {
                /*Получить из коммента или вернуть true так как раньше было*/
                string comment = order.Comment ?? string.Empty;
                if (!string.IsNullOrEmpty(comment))
                {
                    // Matches tokens such as "%duration:30%". Because \d* also accepts
                    // "%duration:%", the empty number then fails to parse and is logged.
                    Regex regex = new Regex("(%(duration):\\d*%)");
                    MatchCollection matches = regex.Matches(comment);
                    // Zero tokens, or more than one, fall through to true.
                    if (matches.Count == 1)
                    {
                        // Stripping "%" and "duration:" from "%duration:30%" leaves "30".
                        durationStr = matches[0].Value.Replace("%", "").Replace("duration:", "");
                        if (Int32.TryParse(durationStr, out int duration))
                        {
                            TimeSpan actualDuration = TimeSpan.FromMinutes(duration);
                            return actualDuration == order.Duration;
                        }
                        else
                        {
                            logger.Error("Не удалось получить числовое значение, duration: {DurationStr}", durationStr);
                            return true;
                        }
                    }
                }
            }

            // An order with no usable duration anywhere is treated as correct.
            return true;
        }
    }
}
