using log4net.Appender;
using System.IO;

//This class creates a log appender that rolls over when file size reaches the max file size.
namespace HardwareLibrary
{
    public class FileAppenderDateTime : RollingFileAppender.IDateTime
    {
        public System.DateTime Now { get { return System.DateTime.Now; } }
    }

    public class MaxSizeRollingFileAppender : RollingFileAppender
    {
        protected override void AdjustFileBeforeAppend()
        {            
            FileInfo fileToLog = new FileInfo(this.File);

            // Length throws if the file is missing, so Exists is checked first; the roll happens
            // once the size reaches MaxFileSize, before the write.
            if ((fileToLog.Exists) && (fileToLog.Length >= MaxFileSize))
            {                
                RollOverSize();
            }
        }
    }
}
