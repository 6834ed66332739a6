using Meltalia.DeviceCommon;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Meltalia.DeviceAppShared
{
    /// <summary>
    /// Base for device helper apps. Run polls the server queue and dispatches JSON commands to the
    /// abstract device methods, one command at a time.
    /// </summary>
    public abstract class DeviceApp
    {
        protected NetworkMsgQueue m_queue; //(each app may have it's own queue variant it would like to use, though conceptually they are all ish the same)

        public Logger logger;

        //Device App Command Management
        protected bool m_isCancelled;
        protected DeviceAppCommand m_CurrentCommand;

        //Outgoing message helpers
        protected abstract bool Setup(JsonElement? args);
        /// <summary>
        /// Implementations send their own responses through SendDevices, SendImages or SendError.
        /// The returned bool is only logged.
        /// </summary>
        protected abstract bool GetDevices(JsonElement? args);
        protected abstract bool Capture(JsonElement? args);
        protected abstract CaptureConfigurationInfo GetCaptureConfiguration();

        public DeviceApp()
        {
            logger = new Logger();
        }

        //----------------------------Helpers------------------------------------
        public void TryParseCommand(string cmdString, out DeviceAppCommand cmd, out JsonElement? parameters)
        {
            // These defaults mean a malformed, non-object or command-less message yields INVALID
            // with null parameters, which ProcessCommand reports as ERR_NOT_SUPPORTED_FUNCTION. Parse errors
            // are logged, never thrown.
            cmd = DeviceAppCommand.INVALID;
            parameters = null;

            try
            {
                var payload = cmdString.Deserialize<Dictionary<string, JsonElement>>();
                logger.LogMessage("Raw text: " + cmdString);

                if (payload.TryGetValue("command", out var cmdVal))
                {
                    string cmdAsString = cmdVal.GetString();
                    // An unrecognised command string also falls back to INVALID.
                    cmd = Util.ParseEnum(cmdAsString, DeviceAppCommand.INVALID);
                    logger.LogMessage("Command: " + cmdAsString);
                }

                if (payload.TryGetValue("parameters", out var paramsVal))
                {
                    parameters = paramsVal;
                }
            }
            catch (Exception e)
            {
                logger.LogMessage("Exception in parsing command: " + e.ToString());
            }
        }

        public void Run(int port)
        {
            //Run the Apps main loop
            DeviceAppCommand cmd = DeviceAppCommand.INVALID;
            string cmdJSON;

            try
            {
                //Open up the queue
                StartMsgQueue(port);

                //Main Loop:
                while (!ShouldExit)
                {
                    //Peek at the queue, and if it's empty do some background processing
                    cmdJSON = GetCommand();
                    // An empty string means no message. GetCommand also returns it on an
                    // IOException, so read errors look like an idle queue.
                    if (cmdJSON.Length == 0)
                    {
                        // When idle, background work runs once per pass with a 100 ms pause, which
                        // also adds up to that delay before a new command is picked up.
                        BackgroundProcessing();

                        //pause for a short while (non resource intensive, just prevent spamming the pipe)
                        Thread.Sleep(100);
                    }
                    else
                    {
                        logger.LogMessage("Got a command");
                        JsonElement? cmdParams;
                        TryParseCommand(cmdJSON, out cmd, out cmdParams);

                        logger.LogMessage("Command is: " + cmd.ToString() + " for " + cmdJSON); //Better be valid!

                        ProcessCommand(cmd, cmdParams);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception escaping the loop ends Run after reporting ERR_GENERIC, tagged
                // with the last parsed command (INVALID if none was parsed yet).
                SendError(cmd, DeviceAppStatus.ERR_GENERIC, e.ToString());
            }
        }
        //------------------------------Commands-------------------------------------
        //Overridable versions of these utility functions are useful for test apps, when un-desirable behviour (eg: exiting upon recv of exit command) is not desired.

        protected virtual bool ShouldCancel { get; set; }
        protected virtual bool ShouldExit { get; set; }

        protected virtual void Cancel()
        {
            ShouldCancel = true;
        }

        public virtual void Exit()
        {
            ShouldExit = true;
        }

        /// <summary>
        /// The logger is only released on finalization, since this class does not implement
        /// IDisposable.
        /// </summary>
        ~DeviceApp()
        {
            logger.Dispose();
        }

        //-----------------------Messaging/Communication helpers----------------------
        protected void PumpMessages()
        {
            //Keep polling for commands and keep processing them untl buffer is empty...
            var cmdJSON = GetCommand();

            // Handles at most one message per call, so code inside a long command must call this
            // repeatedly to notice a cancel or exit.
            if (cmdJSON.Length > 0)
            {
                TryParseCommand(cmdJSON, out var cmd, out var cmdParams);

                //If it's a command we know about process it (Don't imeadiately send errors back for non 'pump' commands though, the main loop will take care of it for us on it's next run/wait for
                //new commands)
                if (IsCommandExpected(cmd))
                {
                    ProcessCommand(cmd, cmdParams);
                }
            } else {
                //On no commands process a frame, take care of any background processing etc
                BackgroundProcessing();
            }
        }

        protected virtual bool IsCommandExpected(DeviceAppCommand nextCommand)
        {
            // When idle, every command is accepted, including unknown ones, which ProcessCommand
            // answers with ERR_NOT_SUPPORTED_FUNCTION.
            if (m_CurrentCommand == DeviceAppCommand.INVALID)
            {
                return true;
            }

            var result = false;

            // While a command runs, only exit is accepted, and cancel only during a capture
            // (CAPTURE). Anything else is not processed by PumpMessages.
            switch (nextCommand)
            {
                case DeviceAppCommand.EXIT:
                    result = true;
                    break;
                case DeviceAppCommand.CANCEL:
                    result = m_CurrentCommand == DeviceAppCommand.CAPTURE;
                    break;
                default:
                    result = false;
                    break;
            }

            return result;
        }

        protected virtual void BackgroundProcessing()
        {
        }

        protected void SendImages(List<string> images)
        {
            logger.LogMessage("In SendImages");

            GetImagesJsonResponse response = new GetImagesJsonResponse(DeviceAppStatus.SUCCESS, images.ToArray(), GetCaptureConfiguration());

            logger.LogMessage("Sending: " + response.Serialize());

            SendResponse(response.Serialize());
        }

        protected void SendDevices(List<DeviceInfo> devices)
        {
            logger.LogMessage("Sending response: ");
            GetDevicesJsonResponse response = new GetDevicesJsonResponse(DeviceAppStatus.SUCCESS, devices.ToArray());
            logger.LogMessage("Sending response: " + response.Serialize());
            SendResponse(response.Serialize());
        }

        protected void SendError(DeviceAppCommand cmd, DeviceAppStatus errorCode, string errorMessage = "")
        {
            ErrorJsonResponse response = new ErrorJsonResponse(cmd, errorCode, errorMessage);

            SendResponse(response.Serialize());
        }

        //Function to send a response to the Server
        protected void SendResponse(string response)
        {
            m_queue.PushMessage(response);
        }

        protected string GetCommand()
        {
            try
            {
                return m_queue.GetMessage();
            }
            catch (IOException e)
            {
                logger.LogMessage("IO Error: " + e.Message, LogEventLevel.Error);
                return "";
            }
        }

        protected string GetTempFilePath()
        {
            //Generate a temp file name for saving an image on disk.
            string ApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string TempDirectoryPath = Path.Combine(ApplicationDataPath, "PridaRo\\TalveRel\\" + "app_temp_images");

            if (!Directory.Exists(TempDirectoryPath))
            {
                logger.LogMessage("app_temp_images doesn't exist, creating");
                Directory.CreateDirectory(TempDirectoryPath);
            }

            logger.LogMessage("getting temp file path");

            // GetRandomFileName already includes an extension, so names take the form
            // "xxxxxxxx.xxx.PNG".
            string TempFilePath = Path.Combine(TempDirectoryPath, Path.GetRandomFileName() + ".PNG");

            logger.LogMessage("starting temp file path: " + TempFilePath);

            //Keep trying paths until this file path doesn't already exist.
            while (File.Exists(TempFilePath))
            {
                TempFilePath = Path.Combine(TempDirectoryPath, Path.GetRandomFileName() + ".PNG");
            }

            logger.LogMessage("Final temp file path: " + TempFilePath);

            return TempFilePath;
        }

        //-------------------------Internal Methods-------------------------------
        private void StartMsgQueue(int port) {
            // m_queue is only created here, so SendResponse and GetCommand need Run to have
            // started first.
            m_queue = new NetworkMsgQueueClient(port);
        }

        //Process a command and make it's neccesary device calls, all neccesary responses to the server should be sent within this function/functions beneath it
        private void ProcessCommand(DeviceAppCommand cmd, JsonElement? args)
        {
            // Saved and restored at the end because a long command such as capture can call
            // PumpMessages, which re-enters this method for a nested cancel or exit. Restoring
            // keeps the outer command current, and m_CurrentCommand only returns to INVALID once
            // the outermost command finishes.
            DeviceAppCommand prevCommand = m_CurrentCommand;

            m_CurrentCommand = cmd;

            //Handle command based on what it was
            switch (cmd)
            {
                case DeviceAppCommand.GET_DEVICES: logger.LogMessage("Get Devices " + (GetDevices(args) ? "succeeded" : "failed")); break;

                case DeviceAppCommand.CAPTURE:
                    // Cleared before each capture. Cancel sets ShouldCancel, which is a separate
                    // flag.
                    m_isCancelled = false;
                    logger.LogMessage("Capture " + (Capture(args) ? "succeeded" : "failed"));
                    break;

                case DeviceAppCommand.CANCEL:
                    logger.LogMessage("Cancelling");
                    Cancel();
                    break;

                case DeviceAppCommand.EXIT:
                    logger.LogMessage("------------------------------ Exiting ------------------------------");
                    Exit();
                    break;

                case DeviceAppCommand.SETUP:
                    logger.LogMessage("Setup!");
                    // The result of Setup is neither logged nor answered here.
                    Setup(args);
                    break;

                //Unknown:
                case DeviceAppCommand.INVALID:
                default:
                    logger.LogMessage("Unknown app command! Bad bad!"); SendError(cmd, DeviceAppStatus.ERR_NOT_SUPPORTED_FUNCTION, "Invalid Device App Command"); break;
            }

            m_CurrentCommand = prevCommand;
        }
    }
}
