/*
 * Writes timestamped log lines to debug output and, when file logging is on, through Trace to its
 * listeners. FileTraceListener appends each message to a file whose path FilePathMaker builds,
 * trying the remote log directory first and the local one if that throws. File names join the
 * current date, the local IP address and the database user, so each machine and user starts a new
 * file each day. FilePathMaker also lists drive names and finds a drive labelled Google Drive.
 */
using System.Diagnostics;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.LogManager;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class FilePathMaker
{
    /// <summary>
    /// Local log directory, created on first use; FileTraceListener falls back to it when the
    /// remote path fails.
    /// </summary>
    public static string GetLogFilePathAlternative()
    {
        if (!Directory.Exists(Setting.logBaseDirectoty))
        {
            Directory.CreateDirectory(Setting.logBaseDirectoty);
        }

        // Combine directory and file name
        var path = Path.Combine(Setting.logBaseDirectoty, getLogFileName());

        return path;

    }    

    public static string GetLogFilePath()
    {
        // Ensure the directory exists
        if (!Directory.Exists(Setting.logBaseDirectotyRemote))
        {
            Directory.CreateDirectory(Setting.logBaseDirectotyRemote);
        }

        // Combine directory and file name
        var path = Path.Combine(Setting.logBaseDirectotyRemote, getLogFileName());

        return path;
    }

    /// <summary>
    /// Gives names shaped like yyyy-MM-dd_&lt;ip&gt;_&lt;user&gt;.log, taken from the local clock.
    /// </summary>
    private static string getLogFileName()
    {
        var ip = Utilities.IP.GetLocalIPAddress();
        var fileName = DateTime.Now.ToString("yyyy-MM-dd_") + ip + "_" + Setting.dbUserName + ".log";
        return fileName;
    }

    /// <summary>
    /// A failure while listing returns the names gathered so far, possibly none.
    /// </summary>
    public static List<string> getListOfDrives()
    {
        List<string> drvs = new List<string>();
        try
        {
            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                drvs.Add(drive.Name);
            }
        }
        catch (System.Exception e)
        {


        }
        return drvs;
    }

    /// <summary>
    /// Returns the root name of the first ready drive labelled exactly "Google Drive", or null when
    /// there is none.
    /// </summary>
    public static string? GetGoogleDrive()
    {
        string[] possibleLabels = { "Google Drive" }; // Common labels for Google Drive
        string? googleDrivePath = null;
        DriveInfo[] drives = DriveInfo.GetDrives();

        for (int i = 0; i < drives.Length; i++)
        {
            string drivePath = drives[i].Name;
            // Reading VolumeLabel on a drive that is not ready throws, so such a drive is skipped.
            if (!drives[i].IsReady)
                continue;
            // An empty label becomes "No Label", which never matches.
            string? label = string.IsNullOrEmpty(drives[i].VolumeLabel) ? "No Label" : drives[i].VolumeLabel;

            if (possibleLabels.Contains(label))
            {
                googleDrivePath = drivePath;
                break;
            }
        }
        return googleDrivePath;
    }
}
internal class FileTraceListener: TraceListener
    {
       public FileTraceListener()
       {

       }
       public override void Write(string message) 
        { 
            try
            {
                var path = FilePathMaker.GetLogFilePath();
                if (path[path.Length - 1] != '_')
                {
                    File.AppendAllText(path, message);
                }
            }
            catch (Exception e)
            {
                // Any exception from the remote path or its write lands here; an exception from
                // this fallback write reaches the caller of Write.
                var path = FilePathMaker.GetLogFilePathAlternative();
                File.AppendAllText(path, message);
            }
                    }

        public override void WriteLine(string message) 
        {
            Write(message + Environment.NewLine);
        
        }

    }

    public static class MsgLogger
    {

        /// <summary>
        /// Errors from Trace are caught and sent to debug output, so they do not reach the caller.
        /// </summary>
        public static void WriteLine(string message)
        {
            var msgFinal = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            System.Diagnostics.Debug.WriteLine(msgFinal);


            try
            {
                if (RALRENOR.Backend.Settings.Setting.shouldWriteLogsToFile)
                {
                    Trace.WriteLine(msgFinal); // write to the listeners including the file

                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }


        }

        public static void WriteLine(string format, params object[] args)
        {
            string msgFinal = string.Format(format, args);
            WriteLine(msgFinal);
        }

        /// <summary>
        /// A null msgObject throws here before anything is logged.
        /// </summary>
        public static void WriteLine(object msgObject)
        {
            WriteLine(msgObject.ToString());
        }
    }
