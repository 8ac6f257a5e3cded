using System;
using BepInEx.Logging;

namespace RecipeManager.Common;

//logger class that has settings for only logging message, warnings or errors to the console
internal class Logger
{
    /// <summary>
    /// Starts at Info and changes only when one of the two checks below reads the debug setting.
    /// </summary>
    public static LogLevel Level = LogLevel.Info;

    //set log level to debug if debug mode is enabled
    public static void enableDebugLogging(object sender, EventArgs e)
    {
        if (ValConfig.EnableDebugMode.Value)
        {
            Level = LogLevel.Debug;
        }
        else
        {
            Level = LogLevel.Info;
        }
    }

    //function that is called before any logging function calls that will make sure we are using the latest debug log setting
    public static void CheckEnableDebugLogging()
    {
        if (ValConfig.EnableDebugMode.Value)
        {
            Level = LogLevel.Debug;
        }
        else
        {
            Level = LogLevel.Info;
        }
    }


    //function to log debug messages
    public static void LogDebug(string message)
    {
        // LogLevel is a flags enum in which Debug has the highest value, so this passes only while
        // Level is Debug. At Info, debug lines are dropped while info, warnings and errors still
        // pass.
        if (Level >= LogLevel.Debug)
        {
            // Debug lines are written at info level on the plugin log.
            RecipeManager.Log.LogInfo(message);
        }
    }

    //function to log regular info messages
    public static void LogInfo(string message)
    {
        //Level Info
        if (Level >= LogLevel.Info)
        {
            RecipeManager.Log.LogInfo(message);
        }
    }

    //function to log warnings messages
    public static void LogWarning(string message)
    {
        if (Level >= LogLevel.Warning)
        {
            RecipeManager.Log.LogWarning(message);
        }
    }

    //function to log error messages
    public static void LogError(string message)
    {
        if (Level >= LogLevel.Error)
        {
            RecipeManager.Log.LogError(message);
        }
    }
}
