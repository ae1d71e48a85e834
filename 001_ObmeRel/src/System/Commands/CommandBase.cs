using System;
using System.Linq;
using System.ComponentModel;

using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Communication.Protocols.PVComm;

namespace ObmeRel.System.Commands
{
    /// <summary>
    /// Base class for all related system commands.
    /// </summary>
    public abstract class CommandBase
    {
        private readonly ILogSource logSource;

        /// <summary>
        /// Gets the vision system.
        /// </summary>
        /// <value>The vision system.</value>
        public VisionSystem VisionSystem { get; private set; }

        /// <summary>
        /// Gets the command names.
        /// </summary>
        /// <value>The command names.</value>
        public string[] CommandNames { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandBase"/> class.
        /// </summary>
        /// <param name="logService">The log service.</param>
        /// <param name="visionSystem">The vision system.</param>
        protected CommandBase(ILogService logService, VisionSystem visionSystem)
        {
            this.logSource = logService.GetLogSource(GetType().Name);
            this.VisionSystem = visionSystem;
        }

        /// <summary>
        /// Logs the specified exception.
        /// </summary>
        /// <param name="ex">The exception.</param>
        protected void Log(Exception ex)
        {
            logSource.Log(ex);
        }

        protected void Log(LogLevel logLevel, string message)
        {
            logSource.Log(logLevel, message);
        }

        protected void DebugLog(string message)
        {
            logSource.DebugLog(message);
        }

        /// <summary>
        /// Gets the element count in a command string.
        /// </summary>
        /// <param name="command">The command string.</param>
        /// <returns>Number of element in the provided command.</returns>
        public int GetElementCount(string command)
        {
            return command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Count();
        }

        /// <summary>
        /// Decodes the command text.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="command">The command.</param>
        /// <param name="arg1">The arg1.</param>
        /// <returns></returns>
        protected ErrorCodes DecodeCommandText<T>(ref string command, out T arg1)
        {
            arg1 = default(T);

            if (String.IsNullOrEmpty(command))
            {
                return ErrorCodes.InternalError;
            }

            var tmpCommand = command;

            var endIndex = command.IndexOf(" ");

            if (endIndex >= 0)
            {
                tmpCommand = command.Substring(0, endIndex);
                // With two spaces in a row, the next token is empty. For example, "1  2" gives
                // "1", then "", then "2".
                command = command.Substring(endIndex + 1);
            }
            else
            {
                command = String.Empty;
            }

            var converter = TypeDescriptor.GetConverter(typeof(T));
            arg1 = (T)converter.ConvertFromInvariantString(tmpCommand);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Decodes the command text.
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="command">The command.</param>
        /// <param name="arg1">The arg1.</param>
        /// <param name="arg2">The arg2.</param>
        /// <returns></returns>
        protected ErrorCodes DecodeCommandText<T1, T2>(ref string command, out T1 arg1, out T2 arg2)
        {
            arg1 = default(T1);
            arg2 = default(T2);

            var decodeStatus = DecodeCommandText(ref command, out arg1);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg2);

            return decodeStatus;
        }

        /// <summary>
        /// Decodes the command text.
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="T3"></typeparam>
        /// <param name="command">The command.</param>
        /// <param name="arg1">The arg1.</param>
        /// <param name="arg2">The arg2.</param>
        /// <param name="arg3">The arg3.</param>
        /// <returns></returns>
        protected ErrorCodes DecodeCommandText<T1, T2, T3>(ref string command, out T1 arg1, out T2 arg2, out T3 arg3)
        {
            arg1 = default(T1);
            arg2 = default(T2);
            arg3 = default(T3);

            var decodeStatus = DecodeCommandText(ref command, out arg1);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg2);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg3);

            return decodeStatus;
        }

        /// <summary>
        /// Decodes the command text.
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="T3"></typeparam>
        /// <typeparam name="T4"></typeparam>
        /// <param name="command">The command.</param>
        /// <param name="arg1">The arg1.</param>
        /// <param name="arg2">The arg2.</param>
        /// <param name="arg3">The arg3.</param>
        /// <param name="arg4">The arg4.</param>
        /// <returns></returns>
        protected ErrorCodes DecodeCommandText<T1, T2, T3, T4>(ref string command, out T1 arg1, out T2 arg2, out T3 arg3,
            out T4 arg4)
        {
            arg1 = default(T1);
            arg2 = default(T2);
            arg3 = default(T3);
            arg4 = default(T4);

            var decodeStatus = DecodeCommandText(ref command, out arg1);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg2);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg3);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg4);

            return decodeStatus;
        }

        /// <summary>
        /// Decodes the command text.
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="T3"></typeparam>
        /// <typeparam name="T4"></typeparam>
        /// <typeparam name="T5"></typeparam>
        /// <param name="command">The command.</param>
        /// <param name="arg1">The arg1.</param>
        /// <param name="arg2">The arg2.</param>
        /// <param name="arg3">The arg3.</param>
        /// <param name="arg4">The arg4.</param>
        /// <param name="arg5">The arg5.</param>
        /// <returns></returns>
        protected ErrorCodes DecodeCommandText<T1, T2, T3, T4, T5>(ref string command, out T1 arg1, out T2 arg2,
            out T3 arg3, out T4 arg4, out T5 arg5)
        {
            arg1 = default(T1);
            arg2 = default(T2);
            arg3 = default(T3);
            arg4 = default(T4);
            arg5 = default(T5);

            var decodeStatus = DecodeCommandText(ref command, out arg1);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg2);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg3);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg4);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg5);

            return decodeStatus;
        }

        /// <summary>
        /// Decodes the command text.
        /// </summary>
        /// <typeparam name="T1">The type of the 1.</typeparam>
        /// <typeparam name="T2">The type of the 2.</typeparam>
        /// <typeparam name="T3">The type of the 3.</typeparam>
        /// <typeparam name="T4">The type of the 4.</typeparam>
        /// <typeparam name="T5">The type of the 5.</typeparam>
        /// <typeparam name="T6">The type of the 6.</typeparam>
        /// <param name="command">The command.</param>
        /// <param name="arg1">The arg1.</param>
        /// <param name="arg2">The arg2.</param>
        /// <param name="arg3">The arg3.</param>
        /// <param name="arg4">The arg4.</param>
        /// <param name="arg5">The arg5.</param>
        /// <param name="arg6">The arg6.</param>
        /// <returns></returns>
        protected ErrorCodes DecodeCommandText<T1, T2, T3, T4, T5, T6>(ref string command, out T1 arg1, out T2 arg2,
            out T3 arg3, out T4 arg4, out T5 arg5, out T6 arg6)
        {
            arg1 = default(T1);
            arg2 = default(T2);
            arg3 = default(T3);
            arg4 = default(T4);
            arg5 = default(T5);
            arg6 = default(T6);

            var decodeStatus = DecodeCommandText(ref command, out arg1);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg2);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg3);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg4);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg5);

            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            decodeStatus = DecodeCommandText(ref command, out arg6);

            return decodeStatus;
        }
    }
}
