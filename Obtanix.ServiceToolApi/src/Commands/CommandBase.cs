/*
 * Shared base of every pipe message: the same class is the request a client sends, the message the
 * tool receives and the reply written back. SendAsync writes it as one JSON line, skipping
 * JsonIgnore members, and starts a 3000 ms timeout. A reply object built by CommandFactory is
 * passed to ProcessResponse on the original request, which copies Result and ErrorMessage and
 * raises Finished. Subclasses copy their own outputs before calling the base, so those outputs are
 * already set when Finished fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Obtanix.ServiceToolApi.Commands {
    public abstract class CommandBase {
        internal const int TimeoutMillisec = 3000;

        public enum CommandId {
            Initialize,
            IsConnectedToTcpIp,
            ConnectToTcpIp,
            AddToContainer,
            AddToNewContainer,
			AddToTrendChart,
			AddToNewTrendChart,
            GetContainerNames,
			GetTrendChartNames,
            ShowServiceTool,
            ReadSettings,
            LoadSettings,
        }

        private delegate void StateDelegate( string inValue );

        private readonly CommandId _commandId;
        private DateTime _timeoutTime;

        internal event Action<CommandBase> Finished;
        internal event Action<CommandBase, string> Failed;

        private List<string> _replyData = new List<string>();

        /// <summary>
        /// Finished += null leaves the event empty, so instances made by the JsonConstructor
        /// overloads have no handler and count as aborted.
        /// </summary>
        internal CommandBase( CommandId commandId, Action<CommandBase> finished ) {
            _commandId = commandId;
            Finished += finished;
            Result = ResultCode.NoResult;
        }

        public CommandId CommandIdentifier {
            get { return _commandId; }
        }

        public ResultCode Result { get; set; }
        public string ErrorMessage { get; set; }

        [ JsonIgnore ]
        internal bool IsTimedout {
            get {
                if ( Result == ResultCode.NoResult )
                    return DateTime.Now.CompareTo( _timeoutTime ) >= 0;
                return false;
            }
        }

        [ JsonIgnore ]
        public bool DidSucceed {
            get {
                return Result == ResultCode.Successful;
            }
        }

        [ JsonIgnore ]
        public bool IsSupported {
            get {
                return Result != ResultCode.CommandNotSupported;
            }
        }

        [ JsonIgnore ]
        internal bool IsAborted {
            get {
                return Finished == null; 
            }
        }

        /// <summary>
        ///   Serialize this object to JSON and Send it to the named pipe.
        /// </summary>
        public async Task SendAsync( StreamWriter writer ) {
            // _timeoutTime is DateTime.MinValue until the first send, so it doubles as a sent flag
            // and each object can be sent once.
            if ( _timeoutTime != DateTime.MinValue )
                throw new InvalidOperationException( _commandId + " Command has already been sent." );
            try {
                // CommandIdentifier, Result and ErrorMessage are written along with subclass
                // properties; enums go out as numbers, which CommandFactory reads back.
                string json = JsonConvert.SerializeObject( this );
                await writer.WriteLineAsync( json );
                await writer.FlushAsync();
            } catch ( Exception ex ) {
                SignalError( ex.Message );
            }

            // Set even after a failed write, so a request whose write failed still times out.
            _timeoutTime = DateTime.Now.AddMilliseconds( TimeoutMillisec );
        }

        /// <summary>
        ///   Do not call much.  Mostly used for testing.
        /// </summary>
        public void Abort() {
            Finished = null;
            Failed = null;
        }

        public virtual void ProcessResponse( CommandBase command ) {
            Result = command.Result;
            ErrorMessage = command.ErrorMessage;
            SignalFinished();
        }

        private void SignalError( string message ) {
            Trace.WriteLine( this, message );

            if ( Failed != null )
                Failed( this, message );
            Abort();
        }

        private void SignalFinished() {
            if ( Finished != null )
                Finished( this );
        }

        public override string ToString() {
            return _commandId + " Result code: " + Result;
        }        
    }   
}
