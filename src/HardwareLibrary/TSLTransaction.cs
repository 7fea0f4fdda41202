/*
 * Data shapes for transaction replies. HttpResult carries the shared success, status text, status
 * code and error fields. Five reply types derive from it and each adds its own typed Result.
 * TransactionTokenInfo extends the token request, and WebResult and WebError form a separate
 * success-and-message shape.
 */
using System;
using ServiceStack;

namespace HardwareLibrary
{
    public class WebError
    {
        public string Message { get; set; }
    }

    public class WebResult
    {
        public bool Success { get; set; }
        public WebError Error { get; set; }
    }
    public class InitialTransactionResponse : HttpResult
    {
        public InitialTransactionResult Result { get; set; }

        public class InitialTransactionResult
        {
            public Guid TransactionId { get; set; }
            public string ExternalTransactionId { get; set; }
            public DateTime InitialDate { get; set; }
        }
    }

    public class TransactionResultResponse : HttpResult
    {
        public TransactionResultResult Result { get; set; }

        public class TransactionResultResult
        {
            public string Id { get; set; }
        }
    }

    public class MissingTransactionsResponse : HttpResult
    {
        /// <summary>
        /// Here Result is only a flag, not a nested object.
        /// </summary>
        public bool Result { get; set; }
    }

    public class HttpResult
    {
        public bool Success { get; set; }
        public string Status { get; set; }
        public int StatusCode { get; set; }
        /// <summary>
        /// Typed as object, so the error's shape is not fixed by this class.
        /// </summary>
        public object Error { get; set; }
    }

    public class TransactionTokenRequest
    {
        public string TransactionId { get; set; }
    }

    public class TransactionTokenResult : HttpResult
    {
        public TransactionTokenInfo Result { get; set; }
    }

    public class TransactionDetailResult : HttpResult
    {
        public CipDevice.Interface.TransactionDetails Result { get; set; }
    }

    /// <summary>
    /// Inheriting from the request gives token info the same TransactionId it was requested with.
    /// </summary>
    public class TransactionTokenInfo : TransactionTokenRequest
    {
        public string UniqueTransRef { get; set; }
        public string AccountExpiryDate { get; set; }
        public DateTime CreationDate { get; set; }
    }
}
