/*
 * Turns the calling thread's last Win32 error code into readable text through kernel32's
 * FormatMessage and wraps it with the name of the API that failed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HardwareLibrary
{
// ----------------------------------------------------------------------------------------------------
    public sealed class Debugging
    {
// ----------------------------------------------------------------------------------------------------
        public const Int16 FORMAT_MESSAGE_FROM_SYSTEM = 0x1000;
        /// <summary>
        /// SetLastError = true makes the runtime capture the error code after each call through
        /// this declaration.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        // copy system error messages from DLL into character buffer
        public static extern Int32 FormatMessage(Int32 dwFlags, ref Int64 lpSource, Int32 dwMessageId, Int32 dwLanguageId, StringBuilder lpBuffer, Int32 nSize, Int32 Arguments);
        /// <summary>
        /// Must be called right after the failing native call, because Marshal.GetLastWin32Error
        /// reports only the most recent P/Invoke error on this thread.
        /// </summary>
        public String ResultOfAPICall(string functionName)
        {
            // The capacity of 0x81 (129) leaves room beyond the 128 characters passed as nSize.
            StringBuilder buffer = new StringBuilder(0x81);
            // get the latest windows error
            Int32 MessageID = Marshal.GetLastWin32Error();
            // With FORMAT_MESSAGE_FROM_SYSTEM the source argument is not used, so a zero is passed
            // by reference.
            Int64 Zero = 0;

            // A language id of 0 lets the system choose the language for the message text.
            Int32 messageLength = FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, ref Zero, MessageID, 0, buffer, 128, 0);
            String cBuf = buffer.ToString();
            // get rid of any ending cr lf
            if (messageLength > 2)
            {
                // Drops the last two characters, on the expectation that the system message ends
                // with CR LF. Messages of two characters or fewer are kept as they are.
                cBuf = cBuf.Remove(messageLength - 2, 2);
            }
            cBuf = "\r\n" + functionName + "\r\n" + "Result = " + cBuf +  "\r\n";
            return cBuf;
        }
// ----------------------------------------------------------------------------------------------------
   }
// ----------------------------------------------------------------------------------------------------
}
