/*
 * Plain data carriers for MessageBus, which routes by class, so each class acts as its own
 * channel. TransactionComplete and CloseProgressWindow carry no data; sending them is the whole
 * signal.
 */
using System;

namespace Messaging.Messages
{
    /// <summary>
    /// The EasyIntegrator log subscription writes each Text to the shared log.
    /// </summary>
    public class LogMessage
    {
        public string Text { get; set; }
    }

    public class ShowException
    {
        public Exception Exception { get; set; }
    }

    public class ShowExceptionMessage
    {
        public string Message { get; set; }
    }

    public class ShowAlertMessage
    {
        public string Message { get; set; }
    }

    public class UpdateBillingName
    {
        public string BillingName { get; set; }
    }

    public class UpdateCardType
    {
        public string CardType { get; set; }
    }

    public class UpdateExpDate
    {
        public string ExpDate { get; set; }
    }

    public class SwipeReceived
    {
        public string Swipe { get; set; }
    }

    public class SignatureCaptured
    {
        public string Signature { get; set; }
    }

    /// <summary>
    /// ShowProcessingDialog sends this with the text "Processing...".
    /// </summary>
    public class UpdateProgressLabel
    {
        public string Text { get; set; }
    }

    public class TransactionComplete
    {
    }

    public class CloseProgressWindow
    {
    }
}
