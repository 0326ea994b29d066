/*
 * Turns window messages from runtime processes, received on a hidden window, into
 * CommunicationMessage events. WndProc compares each message id with known ids, reads the sender's
 * pid from WParam or from the copy-data block, and looks up the matching process in
 * RuntimeManager.Instance.TorlerenProcesses. It then raises OnMessageReceived and sets m.Result.
 * Channels are kept per pid: Starting, Started, Stopping and copy-data messages may register one
 * for a known process, while the other messages need it to exist already. Ids that are not handled
 * here go to the base class.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
	using System;
	using System.Runtime.InteropServices; // Marshal
	using System.Security.Permissions;
	using System.Windows.Forms;

	using Torleren.PelnoVik.InterProcessComms;
	
	#region RuntimeManagerMessageCommunication

	public class RuntimeManagerMessageCommunication : WindowMessageCommunication
	{
		/// <summary>
		/// This window title differs from the single-instance window that Main looks for.
		/// </summary>
		public RuntimeManagerMessageCommunication() : base("PelnoVikRuntimeManagerHiddenWindow") {}

		[ PermissionSet( SecurityAction.Demand, Name="FullTrust" ) ]
		protected override void WndProc( ref System.Windows.Forms.Message m )
		{
			// Marks messages handled here so that they skip base.WndProc.
			bool messagesFilterd = false;
			if( m.Msg == wmCtStarting )
			{
                // The pid comes from WParam and the sender's channel handle from LParam.
                int pid                         = m.WParam.ToInt32();
				// Null when the pid belongs to none of the managed processes.
				object component                = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
                if( component != null )
                {
                    IntPtr channelHandle        = m.LParam;
                    // Registers the channel for a known pid without first checking for an existing
                    // entry.
                    base.addChannel( pid, channelHandle );
                    OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtStarting ) ) );
                    m.Result                    = msgProcessed;
                }
                else
                {
                    m.Result                    = msgProcessedError;
                }
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtStarted )
			{
				int pid                         = m.WParam.ToInt32();
                object component = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
				// Registers a channel only for an unregistered pid that matches a known process. A
				// pid registered earlier but no longer matched still passes, with a null
				// component.
				if( !channels.ContainsKey( pid ) && component != null )
				{
					IntPtr channelHandle        = m.LParam;
					base.addChannel( pid, channelHandle );
				}

				if( channels.ContainsKey( pid ) )
				{
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtStarted ) ) );
                    m.Result                    = msgProcessed;
				}
                else
                {
                    m.Result                    = msgProcessedError;
                }
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtHeartBeat )
			{
				int pid                         = m.WParam.ToInt32();
				// No channel is added here, so heartbeats from an unregistered pid are refused
				// with msgProcessedError.
				if( channels.ContainsKey( pid ) )
				{
					object component            = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtHeartBeat ) ) );
                    m.Result                    = msgProcessed;
				}
                else
                {
                    m.Result                    = msgProcessedError;
                }
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtStopping )
			{
				int pid                         = m.WParam.ToInt32();

                object component = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(pid);
				if( !channels.ContainsKey( pid ) && component != null )
				{
					IntPtr channelHandle        = m.LParam;
					base.addChannel( pid, channelHandle );
				}

				if( channels.ContainsKey( pid ) )
				{
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtStopping ) ) );
                    m.Result                    = msgProcessed;
				}
                else
                {
                    m.Result                    = msgProcessedError;
                }
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtStop )
			{
				int pid                         = m.WParam.ToInt32();
				if( channels.ContainsKey( pid ) )
				{
					object component            = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
					// LParam carries an integer payload rather than a handle.
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtStop, m.LParam.ToInt32() ) ) );
                    m.Result                    = msgProcessed;
				}
                else
                {
                    m.Result                    = msgProcessedError;
                }
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtRestartProcess )
			{
				int pid                         = m.WParam.ToInt32();
				if( channels.ContainsKey( pid ) )
				{
					object component            = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtRestartProcess, m.LParam.ToInt32() ) ) );
                    m.Result                    = msgProcessed;
				}
                else
                {
                    m.Result                    = msgProcessedError;
                }
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtRDBReloading )
			{
				int pid                         = m.WParam.ToInt32();
				if( channels.ContainsKey( pid ) )
				{
					object component            = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
					// These three branches never set m.Result, so it keeps the value the message
					// arrived with.
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtRDBReloading, m.LParam.ToInt32() ) ) );
				}
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtRDBReloaded )
			{
				int pid                         = m.WParam.ToInt32();
				if( channels.ContainsKey( pid ) )
				{
					object component            = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtRDBReloaded, m.LParam.ToInt32() ) ) );
				}
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtDumpKernelAck )
			{
				int pid                         = m.WParam.ToInt32();
				if( channels.ContainsKey( pid ) )
				{
					object component            = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtDumpKernelAck, m.LParam.ToInt32() ) ) );
				}
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtException )
			{
				int pid                         = m.WParam.ToInt32();
				if( channels.ContainsKey( pid ) )
				{
					object component            = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtException, m.LParam.ToInt32() ) ) );
                    m.Result                    = msgProcessed;
				}
                else
                {
                    m.Result                    = msgProcessedError;
                }
				messagesFilterd = true;
			}
			else if( m.Msg == wmCtExceptionCompleted )
			{
				int pid                         = m.WParam.ToInt32();
				if( channels.ContainsKey( pid ) )
				{
					object component            = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );
					OnMessageReceived( new MessageReceivedEventArgs( new CommunicationMessage( component, pid, CommunicationMessageTypeEnum.CtExceptionComplete, m.LParam.ToInt32() ) ) );
                    m.Result                    = msgProcessed;
				}
                else
                {
                    m.Result                    = msgProcessedError;
                }
				messagesFilterd = true;
			}
			else if( m.Msg == WindowMessageCommunication.wmCopyData )
			{
				try
				{
                    // For copy data, WParam holds the sender's handle and dwData holds its pid.
                    IntPtr channelHandle        = m.WParam;
					CopyDataStruct dataStruct   = (CopyDataStruct)m.GetLParam( typeof( CopyDataStruct ) );
					int pid                     = dataStruct.dwData;

					object component            = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess( pid );

					if( !channels.ContainsKey( pid ) && component != null )
					{
						base.addChannel( pid, channelHandle );
					}

					// Accepted only when the pid is registered, the handle equals the one stored
					// for it, and cbData matches the size of VerboseInfo. Anything else gets
					// msgNotProcessed.
					if( channels.ContainsKey( pid ) && (IntPtr)channels[ pid ] == channelHandle && 
                        dataStruct.cbData == Marshal.SizeOf( typeof(VerboseInfo) ) )
					{
                        bool bProcessedMessage      = true;
						VerboseInfo verboseInfo     = (VerboseInfo)Marshal.PtrToStructure( dataStruct.lpData, typeof(VerboseInfo) );

						CommunicationMessage msg    = new CommunicationMessage();
						msg.ID                      = component;
						msg.ProcessID               = pid;
						msg.StringField             = string.Empty;

						// Text and CtPlcDebug messages carry no payload. Gas carries nGas, and App
						// or Debug carry the first line of sMsg.
						switch( verboseInfo.nType )
						{
							case VerboseTypeEnum.WmText:
								msg.MsgType         = CommunicationMessageTypeEnum.VerboseText;
								break;

							case VerboseTypeEnum.WmGas:
								msg.MsgType         = CommunicationMessageTypeEnum.VerboseGas;
								msg.IntField        = verboseInfo.nGas;
								break;

							case VerboseTypeEnum.WmApp:
							case VerboseTypeEnum.WmDebug:
								msg.MsgType         = verboseInfo.nType == VerboseTypeEnum.WmApp ? CommunicationMessageTypeEnum.VerboseApp : CommunicationMessageTypeEnum.VerboseDebug;

								// We don't expect multiple lines, but may contain NULL;
								string[] textLines  = System.Text.Encoding.Default.GetString( verboseInfo.sMsg ).Split( new char[] { '\0' } );
								if( textLines.Length > 0 )
								{
									// Only the text before the first NUL is kept, with newlines
									// turned into spaces and then trimmed, so "Ready\n\0x" becomes
									// "Ready".
									string tLine    = textLines[ 0 ].Replace( '\n', ' ' );
									tLine           = tLine.Trim();
									msg.StringField = tLine;
								}
								break;

							case VerboseTypeEnum.WmCtPlcDebug:
								msg.MsgType         = CommunicationMessageTypeEnum.VerboseCtPlcDebug;
								break;

							default:
								// Verbose types not listed above raise no event and report
								// msgNotProcessed.
								bProcessedMessage   = false;
								break;
						}

						if( bProcessedMessage )
						{
							OnMessageReceived( new MessageReceivedEventArgs( msg ) );
							m.Result                = msgProcessed;
						}
						else
						{
							m.Result                = msgNotProcessed;
						}
					}
                    else
                    {
                        m.Result                = msgNotProcessed;
                    }
				}
				catch( Exception )
				{
					// Any failure while reading or marshalling the data block reports
					// msgNotProcessed instead of escaping WndProc.
					m.Result                    = msgNotProcessed;
				}
				messagesFilterd = true;
			}

			// Leave processing for the base class
			if ( !messagesFilterd )
			{
				// Only messages not handled above reach the base class.
				base.WndProc( ref m );
			}
		}
	}
	#endregion

}
