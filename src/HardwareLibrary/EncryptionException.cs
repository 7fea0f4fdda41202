/*
 * Signals missing card tracks while a swipe is being parsed.
 */
using System;

namespace HardwareLibrary
{
    public class EncryptionException : Exception
    {
        public EncryptionException(String message) 
            : base(message) { }
    }
}
