/*
 * Wraps a typed call result with a success flag, the HTTP status as both enum and integer, and an
 * error.
 */
using System.Net;

namespace HardwareLibrary
{
    public class Response<T>
    {
        public bool Success { get; set; }

        public HttpStatusCode Status { get; set; }

        public int StatusCode { get; set; }

        public T Result { get; set; }

        public CipDevice.Interface.DTO.Error Error { get; set; }
        
    }

}
