/*
 * Writes timestamped, level-tagged log lines for the launcher to a per-process daily log writer
 * under the user's roaming AppData, in the SoldaTor\Logs folder. Every public method passes its
 * text to Write. Write serialises access with one lock, creates the writer on first use, and hands
 * it each line together with the time stamped into it. Warn and Error can first show a modal box
 * through MsgBoxUtil. Logging failures never reach the caller: they go to Trace, and a failing
 * Trace is ignored too.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using SoldaTor.Shared.LauncherLogging;

namespace SoldaTor.CAD.Launcher.Internal;

/// <summary>
/// LaunchCAD 记录器，输出到文件
/// </summary>
internal static class LaunchLogger
{
    private static readonly string CadLogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
        "SoldaTor", "Logs");
    
    private static readonly object _lockObj = new();
    private static ProcessDailyFileLogWriter _fileWriter;

    /// <summary>
    /// Runs before the first log call in the process, so the first line written records the path
    /// the launcher assembly was loaded from.
    /// </summary>
    static LaunchLogger()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        Info($"LaunchCAD插件路径:" + asm.Location);
    }

    #region 接口与公开方法

    /// <summary>调试输出</summary>
    public static void Debug(string strMsg)
    {
        Write("Debug", strMsg);
    }

    /// <summary>提示输出</summary>
    public static void Info(string strMsg)
    {
        Write("Info", strMsg);
    }

    /// <summary>命令行输出</summary>
    public static void Console(string strMsg)
    {
        // Uses the same Info tag as Info, so these lines cannot be told apart in the file.
        Write("Info", strMsg);
    }

    /// <summary>警告输出，对话框提示并输出</summary>
    /// <param name="bAlert">是否在对话框提示</param>
    public static void Warn(string strMsg, bool bAlert = false)
    {
        if (bAlert)
        {
            // WarningMsg is called with logging off, so the message reaches the file only once,
            // through the Write below.
            MsgBoxUtil.WarningMsg(strMsg);
        }

        Write("Warning", strMsg);
    }

    /// <summary>错误输出，对话框提示并输出</summary>
    /// <param name="bAlert">是否在对话框提示</param>
    public static void Error(string strMsg, bool bAlert = false)
    {
        if (bAlert)
        {
            MsgBoxUtil.ErrorMsg(strMsg);
        }

        Write("Error", strMsg);
    }

    #endregion

    #region 内部实现

    private static void Write(string level, string message)
    {
        try
        {
            lock (_lockObj)
            {
                DateTime now = DateTime.Now;
                string logLine = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
                // The writer is created lazily inside the lock, so concurrent first calls still
                // produce a single writer for the LaunchCAD prefix.
                _fileWriter ??= new ProcessDailyFileLogWriter(CadLogFolder, "LaunchCAD");
                _fileWriter.Write(now, logLine);
            }
        }
        catch (Exception ex)
        {
            // Trace is the only fallback left when the file cannot be written. The inner catch
            // keeps a failing Trace from escaping out of a logging call.
            try
            {
                Trace.TraceError($"LaunchLogger 写入失败: {ex}");
            }
            catch (Exception)
            {
                // 忽略Trace失败
            }
        }
    }

    #endregion
}
