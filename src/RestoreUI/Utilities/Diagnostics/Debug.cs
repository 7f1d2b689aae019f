/*
 * Static logging front end for the restore UI that forwards detail, verbose and error messages to
 * Gardalia.Mac.Logging. The WriteLine overloads send plain text to the verbose level and
 * exceptions to the error level.
 */
using System;
using System.IO;
using Gardalia.Mac;

namespace RestoreUI.Utilities.Diagnostics
{
	public static class Debug
	{
		private static string outputPath;
		public static string OutputPath
		{
			get
			{
				return outputPath;
			}
			set
			{
				// Setting the path creates its directory if needed, marks that directory hidden
				// and deletes any existing file at the path, all before the start-of-log lines are
				// passed to Writer.
				outputPath = value;
				string outputDir = Path.GetDirectoryName(outputPath);
				
				if (!Directory.Exists(outputDir))
					Directory.CreateDirectory(outputDir);
				  
				DirectoryInfo hiddenDir = new DirectoryInfo(outputDir);
				hiddenDir.Attributes |= FileAttributes.Hidden;
				
				if (File.Exists(outputPath))
					File.Delete(outputPath);
				
				Writer("Log started.");
				Writer("---------------------------------------------------------------------------------------");
			}
		}
		
		public static void LogDetail(string msg)
		{
		    Gardalia.Mac.Logging.LogDetail(msg);
		}
		
		public static void LogVerbose(string msg)
		{
		    Gardalia.Mac.Logging.LogVerbose(msg);
		}
		
		public static void LogError(string msg)
		{
		    Gardalia.Mac.Logging.LogError(msg);
		}

        public static void WriteLine(string msg)
        {
            LogVerbose(msg);
        }

        public static void WriteLine(string MethodName, string Message)
        {
            // Produces text of the form 'MethodName :Message'.
            LogVerbose(string.Format("{0} :{1}", MethodName, Message));
        }

        public static void WriteLine(Exception exc)
        {   LogError("Exception :" + exc.ToString());
        }


        private static void Writer(string Text)
		{
			
		}
		
	}
}
