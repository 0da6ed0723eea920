/*
 * Configures log4net with one file appender that rolls by size and maps four severity levels onto
 * it. Init must run before any write, since _log stays null until then. Init first strips all root
 * appenders, so calling it again replaces the configuration instead of adding duplicate output.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using System.IO;

namespace bralevia
{
   internal static class Log
   {
      private static log4net.ILog _log;

      public static void Init(bool adMode = false)
      {
         ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.RemoveAllAppenders();

         // MinimalLock holds the file open only during each write, letting other processes open it
         // between writes.
         var fileAppender = new log4net.Appender.RollingFileAppender
         {
            AppendToFile = true,
            LockingModel = new log4net.Appender.FileAppender.MinimalLock()
         };

         // In adMode the log goes under a roaming AppData subfolder, created if absent; otherwise
         // the relative name resolves against the process's current directory.
         if(adMode)
         {
            var quarolioAppData = Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Quarolio\Quarolio Client AD");
            if (!Directory.Exists(quarolioAppData))
            {
               Directory.CreateDirectory(quarolioAppData);
            }
            fileAppender.File = Path.Combine(quarolioAppData, "TELLERAAppLog.log");
         }
         else
            fileAppender.File = "TELLERAAppLog.log";

         // Past 75KB the file is rolled to numbered backups, keeping at most 5, so about six files
         // of 75KB (roughly 450KB) exist at once; StaticLogFileName keeps live writes in the base
         // name.
         fileAppender.MaximumFileSize = "75KB";
         fileAppender.MaxSizeRollBackups = 5;
         fileAppender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
         fileAppender.StaticLogFileName = true;

         var layout = new log4net.Layout.PatternLayout();
         layout.ConversionPattern = "%date [%thread] %-5level - %message%newline";
         // Settings take effect only after ActivateOptions, which must precede Configure.
         layout.ActivateOptions();

         fileAppender.Layout = layout;
         fileAppender.ActivateOptions();
         log4net.Config.BasicConfigurator.Configure(fileAppender);

         _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
      }

      public static void Info(string format, params object[] args)
      {
         WriteEvent(TraceEventType.Information, format, args);
      }

      public static void Warn(string format, params object[] args)
      {
         WriteEvent(TraceEventType.Warning, format, args);
      }

      public static void Err(string format, params object[] args)
      {
         WriteEvent(TraceEventType.Error, format, args);
      }

      public static void Critical(string format, params object[] args)
      {
         WriteEvent(TraceEventType.Critical, format, args);
      }

      public static void WriteEvent(TraceEventType eventType, string format, params object[] args)
      {
         string message = format;

         // Formatting happens only with arguments, so Info("a {b}") is logged literally, while
         // Info("{0} items", 3) gives "3 items".
         if (null != args && args.Any())
            message = string.Format(format, args);

         // Any other TraceEventType passed here writes nothing.
         switch (eventType)
         {
            case TraceEventType.Information:
               _log.Info(message);
               break;
            case TraceEventType.Warning:
               _log.Warn(message);
               break;
            case TraceEventType.Error:
               _log.Error(message);
               break;
            case TraceEventType.Critical:
               _log.Fatal(message);
               break;
         }
      }

   }

}
