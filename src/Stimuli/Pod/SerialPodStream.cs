using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BGC.IO.Logging;

using UnityEngine;

using Debug = UnityEngine.Debug;

namespace Stimuli.Pod
{
    /// <summary>
    /// Handles serial communication for a Pod connected to the system.
    /// </summary>
    public class SerialPodStream : IDisposable
    {
        /// <summary>
        /// Delay between reads of the Pod.
        /// </summary>
        private const int READ_DELAY = 50;

        /// <summary>
        /// Delay between ping messages to the Pod.
        /// </summary>
        private const int PING_DELAY = 30_000;

        /// <summary>
        /// Maximum number of milliseconds to wait for a reply from the Pod to a message before timing out.
        /// </summary>
        private const int READ_TIMEOUT_MS = 2_000;

        private SerialPort podPort;

        private StreamWriter podWriter;

        /// <summary>
        /// The local logger.
        /// </summary>
        private LocalLogger _logger;

        /// <summary>
        /// The logger is created on first use. Spaces in the port name become underscores, so "COM
        /// 3" logs under "COM_3".
        /// </summary>
        private LocalLogger Logger => _logger ?? (_logger = new LocalLogger("PodLogs", serialPort.Replace(' ', '_')));

        /// <summary>
        /// The USB port on which the Pod is connected. Should likely verify no other process could already be using it.
        /// </summary>
        private readonly string serialPort;

        /// <summary>
        /// Action to call with a message received from the Pod that was not requested.
        /// </summary>
        private readonly Action<string> messageReceived;

        /// <summary>
        /// Queue of messages to send to Pod at next read, if possible.
        /// </summary>
        readonly ConcurrentQueue<string> messagesToSend = new ConcurrentQueue<string>();

        /// <summary>
        /// Queue of messages that were received while intercepting messages. See <see cref="interceptMessages"/>.
        /// </summary>
        readonly ConcurrentQueue<string> interceptedMessages = new ConcurrentQueue<string>();

        /// <summary>
        /// List of messages requested that have not yet been responded to by the Pod.
        /// </summary>
        readonly List<PendingMessage> pendingMessages = new List<PendingMessage>();

        /// <summary>
        /// The task responsible for reading and writing from the Pod.
        /// </summary>
        private Task communicationTask;

        /// <summary>
        /// Whether the communication task is running.
        /// </summary>
        private bool running;

        /// <summary>
        /// Whether to not call the <see cref="messageReceived"/> callback for messages and instead add them to the <see cref="interceptedMessages"/> queue.
        /// </summary>
        private bool interceptMessages;

        private readonly CancellationTokenSource pingerCancellationTokenSource = new CancellationTokenSource();

        private bool disposedValue;

        private bool exhaustiveLogging;

        #region Pod State

        public int FirmwareVersion { get; private set; }

        public bool RightMute { get; private set; } = true;

        public bool LeftMute { get; private set; } = true;

        public bool RightPulsing { get; private set; }

        public bool LeftPulsing { get; private set; }

        public PodAudioSource RightSource { get; private set; } = PodAudioSource.Oscillator;

        public PodAudioSource LeftSource { get; private set; } = PodAudioSource.Oscillator;

        public int RightAttenuation { get; private set; } = 350;

        public int LeftAttenuation { get; private set; } = 350;

        public int RightFilterType { get; private set; }

        public int LeftFilterType { get; private set; }

        public int RightPreampGain { get; private set; } = 20;

        public int LeftPreampGain { get; private set; } = 20;

        public int RightFilterFreq { get; private set; } = 1000;

        public int LeftFilterFreq { get; private set; } = 1000;

        public int SineFreq { get; private set; } = 1000;

        public bool MicSelectEna { get; private set; }

        public int MemoryStoreIndex { get; private set; }

        public int MemoryStoreValue { get; private set; }

        public bool MemoryAutoIndex { get; private set; }

        public int SetSync { get; private set; }

        public int PulsePresentTime { get; private set; } = 50;

        public int PulseMuteTime { get; private set; } = 50;

        public int UpperAttenuationLimit { get; private set; } = 1599;

        public int LowerAttenuationLimit { get; private set; }

        public int SineFreqCal { get; private set; }

        public int RightFreqCal { get; private set; }

        public int LeftFreqCal { get; private set; }

        public int RightVUMeter { get; private set; }

        public int LeftVUMeter { get; private set; }

        public int DialCount { get; private set; }

        public int KeysRead { get; private set; }

        public int DialReset { get; private set; }

        #endregion

        /// <summary>
        /// Sets up a <see cref="SerialPodStream"/> instance for the given <see cref="serialPort"/> and <see cref="baudRate"/>, not yet started.
        /// </summary>
        /// <param name="serialPort">The name of the serial port to communicate to.</param>
        /// <param name="baudRate">The baud rate for serial communication.</param>
        /// <param name="messageReceived">The action to call when a message is received from the Pod that wasn't requested and therefore handled synchronously.</param>
        public SerialPodStream(string serialPort, int baudRate, Action<string> messageReceived, bool exhaustiveLogging)
        {
            this.serialPort = serialPort;

            this.messageReceived = messageReceived;

            this.exhaustiveLogging = exhaustiveLogging;

            try
            {
                // Instantiate the serial port
                LogDebug($"Instantiating SerialPort with port \"{serialPort}\", baudRate {baudRate} bps, and writeTimeout 3000 ms.");
                // The write timeout of 3000 ms bounds how long a Write to the port can block.
                podPort = new SerialPort(serialPort, baudRate)
                {
                    WriteTimeout = 3000,
                };

                LogDebug("Opening serial port.");
                podPort.Open();

                // Instantiate a stream writer
                LogDebug("Instantiating writer.");
                // AutoFlush sends each message at once. The CR terminator is added explicitly in
                // CheckOutgoingMessages, so NewLine only affects WriteLine. The encoding writes no
                // byte-order mark ahead of the first command.
                podWriter = new StreamWriter(podPort.BaseStream, new UTF8Encoding(false))
                {
                    NewLine = "\r", // Manually inserted for consistency.
                    AutoFlush = true,
                };
            }
            catch (Exception e)
            {
                LogException(e, "Constructing SerialPodStream.");
                // Releases the writer and the opened port before rethrowing, so a failed
                // constructor does not leave the port held.
                if (podPort != null)
                    CleanUp();

                // The original exception is kept as the inner exception.
                throw new Exception("Failed to connect", e);
            }
        }

        private async Task WaitForCleanup()
        {
            // Stop any still running communication task
            running = false;
            // Cancelling also ends the pinger's pending 30 s delay, so it stops without sending
            // one more ping.
            pingerCancellationTokenSource.Cancel();
            // Waits up to 3000 ms for the communication loop to see running == false and exit. If
            // it does not, this throws, and the caller's catch or await gets the exception.
            if (await Task.WhenAny(communicationTask, Task.Delay(3000)) != communicationTask)
                throw new Exception("Unable to cleanup SerialPodStream");
        }

        /// <summary>
        /// Starts communication with the Pod, initializes it and resets it to a known state.
        /// </summary>
        /// <returns>Whether the Pod was initialized successfully.</returns>
        public async Task<bool> Initialize()
        {
            try
            {
                communicationTask = Task.Run(HandleCommunication);

                // During the handshake, replies that match no pending message are queued in
                // interceptedMessages instead of going to the messageReceived callback, so the
                // wake loop below can look for READY among them.
                interceptMessages = true;

                // The empty pattern accepts whatever the Pod sends first as the reply. A null or
                // empty result means the 4000 ms timeout elapsed with no reply.
                var response = await SendStringMessageAsync(Messages.Initialize, "", 4000);
                if (string.IsNullOrEmpty(response))
                {
                    LogWarning($"Initialize received no response to \"{Messages.Initialize}\".");
                    await WaitForCleanup();
                    return false;
                }

                if (response == Responses.InitializeIdle)
                {
                    Log("Initialize sending Wake Message");
                    // Need to wake Pod, and then resend INIT message
                    response = await SendStringMessageAsync(Messages.Wake, "", 4000);
                    if (response != Responses.WakeSuccess)
                    {
                        // If it didn't complete, we probably already received an Init response with the Wake response
                        var sw = new System.Diagnostics.Stopwatch();
                        sw.Start();
                        while (response != Responses.WakeSuccess && sw.ElapsedMilliseconds < 4000)
                        {
                            if (interceptedMessages.TryDequeue(out var message))
                                response = message;
                            else
                                await Task.Delay(READ_DELAY);
                        }
                    }

                    if (response != Responses.WakeSuccess)
                    {
                        Log($"Initialize received \"{response}\" response to \"{Messages.Wake}\" request during initialization.");
                        await WaitForCleanup();
                        return false;
                    }
                    else
                    {
                        response = await SendStringMessageAsync(Messages.Initialize, "", 4000);
                    }
                }

                // "?" is taken as the reply to any pending message, so an unknown-command reply
                // here is answered by sending INIT once more.
                if (response == Responses.UnknownCommand)
                {
                    response = await SendStringMessageAsync(Messages.Initialize, "", 4000);
                }

                // Check response
                if (response != Responses.InitializeSuccess)
                {
                    Log($"Initialize received \"{response}\" response to \"{Messages.Initialize}\"");
                    // Doesn't have proper response to indicate initialization was successful, should shut down serial connection
                    await WaitForCleanup();
                    return false;
                }

                // From here on, unmatched messages go to the messageReceived callback. Anything
                // still queued from the handshake is dropped so it is never delivered late.
                interceptMessages = false;
                
                // Make sure there are no lingering intercepted messages
                while (interceptedMessages.TryDequeue(out var _))
                    ;

                // Load initial state
                await LoadState();

                // Reset to expected state
                await UpdateStateAsync(PodKey.LeftMute, true);
                await UpdateStateAsync(PodKey.RightMute, true);
                // 1599 is the same value as the default UpperAttenuationLimit.
                await UpdateStateAsync(PodKey.LeftAttenuation, 1599, showOutput: false);
                await UpdateStateAsync(PodKey.RightAttenuation, 1599, showOutput: false);
                await UpdateStateAsync(PodKey.LowerAttenuationLimit, 0, showOutput: false);
                await UpdateStateAsync(PodKey.LeftSource, PodAudioSource.AudioInput);
                await UpdateStateAsync(PodKey.RightSource, PodAudioSource.AudioInput);
                await UpdateStateAsync(PodKey.LeftPreampGain, 15, showOutput: false);
                await UpdateStateAsync(PodKey.RightPreampGain, 15, showOutput: false);

                // The pinger starts only after a successful handshake and reset. Every failure
                // path above calls WaitForCleanup instead.
                StartPinger();

                Log("Initialize completed successfully");

                return true;
            }
            catch (Exception e)
            {
                LogException(e, "Initializing SerialPodStream for port " + serialPort);
                await WaitForCleanup();
                return false;
            }
        }

        /// <summary>
        /// Sends a ping message every few seconds as a way to keep a Pod connected alive.
        /// </summary>
        private async void StartPinger()
        {
            while (running)
            {
                // With a PING_DELAY of 30 000 ms, a SS=0 ping goes out roughly every 30 seconds
                // while running stays true.
                await Task.Delay(PING_DELAY, pingerCancellationTokenSource.Token);
                if (pingerCancellationTokenSource.IsCancellationRequested)
                    return;

                if (running)
                {
                    // The "SS" pattern captures the reply to SS=0, and the reply must equal SS=0
                    // exactly to count as a successful ping.
                    if(!await SendSimpleMessageAsync(Messages.Sync, "SS", Responses.SyncResponse))
                        LogError($"Ping of message \"{Messages.Sync}\" failed to receive expected reply \"{Responses.SyncResponse}\"");
                }
            }
        }

        private async Task HandleCommunication()
        {
            // running is set inside the task. StartPinger tests it later, after at least one
            // PING_DELAY, so by then the loop has started.
            running = true;
            while (running)
            {
                bool sentMessage;
                // Keeps cycling while something was sent, so queued messages go out back to back,
                // with a read and a timeout check after each one, before the loop sleeps for
                // READ_DELAY.
                do
                {
                    // A failed write or read is logged and the loop goes on, so pending messages
                    // still time out.
                    try
                    {
                        sentMessage = CheckOutgoingMessages();

                        CheckIncomingMessages();
                    }
                    catch (Exception e)
                    {
                        LogException(e, "Communicating with the Pod on port " + serialPort);
                        sentMessage = false;
                    }

                    CheckPendingMessageTimeouts();
                }
                while (sentMessage);

                await Task.Delay(READ_DELAY);
            }
        }

        #region Sending and Receiving Messages

        /// <summary>
        /// Takes a message to send to the Pod off the <see cref="messagesToSend"/> queue, sends it, and returns true.
        /// Returns false if no messages to send.
        /// NOTE: Does not wait for a response, see <see cref="CheckIncomingMessages"/>.
        /// </summary>
        private bool CheckOutgoingMessages()
        {
            if (messagesToSend.TryDequeue(out var message))
            {
                // Send the message over the serial port.
                if(exhaustiveLogging)
                LogDebug($"Sending: {message}");
                // Each command is terminated with a single CR, which is the line end the Pod uses
                // in its replies too.
                podWriter.Write(message + "\r");
                return true;
            }

            return false;
        }

        /// <summary>
        /// The size of the read buffer to use. Pod responses should be far smaller than this.
        /// </summary>
        private const int READ_BUFFER_SIZE = 8192;

        /// <summary>
        /// The pending message accumulation buffers for the <see cref="CheckIncomingMessages"/> code.
        /// </summary>
        readonly byte[] readBuffer = new byte[READ_BUFFER_SIZE];
        /// <summary>
        /// The pending message accumulation buffers for the <see cref="CheckIncomingMessages"/> code.
        /// </summary>
        int readBufferIndex;
        /// <summary>
        /// The pending message accumulation buffers for the <see cref="CheckIncomingMessages"/> code.
        /// </summary>
        readonly List<string> messageAccumulationBuffer = new List<string>(100);

        /// <summary>
        /// Checks for messages from the Pod, parses them into individual messages, and calls <see cref="HandleIncomingMessage(List{string})"/> for each message.
        /// </summary>
        private void CheckIncomingMessages()
        {
            // Reads are skipped once the port is closed, for example after CleanUp.
            if (!podPort.IsOpen)
                return;

            if (!FetchNewData())
                return;

            var readLineStart = 0;
            for (var i = 0; i < readBufferIndex; i++)
            {
                // A carriage return at the start of a line is an empty line, so it is skipped by
                // moving the line start past it rather than producing an empty message.
                if (i == readLineStart && readBuffer[i] == 0x0D) // CR as first character
                {
                    readLineStart++;
                }
                else if (i == readLineStart && readBuffer[i] == 0x3E) // > as first character
                {
                    if (messageAccumulationBuffer.Count > 0)
                    {
                        HandleIncomingMessage(messageAccumulationBuffer);
                        messageAccumulationBuffer.Clear();
                    }
                    
                    readLineStart++;
                }
                else if (readBuffer[i] == 0x0D)
                {
                    // End of line
                    var message = Encoding.UTF8.GetString(readBuffer, readLineStart, i - readLineStart);
                    messageAccumulationBuffer.Add(message);
                    if (exhaustiveLogging)
                        LogDebug("Received: " + message);
                    // Bytes after the last CR are a partial line and are kept for the next read.
                    readLineStart = i + 1;
                }
            }

            // Move unprocessed data to beginning: O(n) operation
            if (readLineStart < readBufferIndex)
                Buffer.BlockCopy(readBuffer, readLineStart, readBuffer, 0, readBufferIndex - readLineStart);

            readBufferIndex -= readLineStart;
        }

        /// <summary>
        /// Checks the <see cref="pendingMessages"/> list to see if any <see cref="PendingMessage.IsTimedOut()"/> and calls their <see cref="PendingMessage.HandleTimeout"/>.
        /// </summary>
        private void CheckPendingMessageTimeouts()
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited. Only one
            // timeout is handled per call; any others are handled on later passes of the loop.
            // The list is shared with the threads that send, so it is read under its lock.
            lock (pendingMessages)
                for (var i = pendingMessages.Count - 1; i >= 0; i--)
                    if (pendingMessages[i].IsTimedOut())
                    {
                        // Handle message timeout
                        var message = pendingMessages[i];
                        pendingMessages.RemoveAt(i);
                        LogWarning($"Sent Pod message \"{message.message}\". Did not receive response before timeout.");
                        message.HandleTimeout();
                        return;
                    }
        }

        /// <summary>
        /// Handles a received message from the Pod.
        /// Looks for a <see cref="PendingMessage"/> in <see cref="pendingMessages"/> to handle the message.
        /// If it doesn't have one, the message is handled as an unsolicited message.
        /// </summary>
        /// <param name="message">The lines of the received message.</param>
        private void HandleIncomingMessage(List<string> message)
        {
            // An empty list carries nothing to match against, so it is ignored.
            if (message.Count == 0)
                return;

            // Look for a pending message.
            PendingMessage pendingMessage = null;
            // The first pending message whose pattern matches takes the reply, so requests are
            // answered in the order they were queued. An empty responsePattern matches any reply,
            // and "?" matches every pending message, so that error goes to the oldest one.
            lock (pendingMessages)
                for (var i = 0; i < pendingMessages.Count; i++)
                    if (pendingMessages[i].MatchesResponsePattern(message[0]))
                    {
                        pendingMessage = pendingMessages[i];
                        // The entry is removed before it is completed, so a TaskCompletionSource is
                        // never given a result twice by a later reply or by the timeout check.
                        pendingMessages.RemoveAt(i);
                        break;
                    }

            if (pendingMessage != null)
            {
                switch (pendingMessage)
                {
                    case PendingSimpleMessage simpleMessage:
                        simpleMessage.HandleMessage(message[0]);
                        // Single-line requests use only the first line. Any extra lines are
                        // reported but not delivered.
                        if (message.Count > 1)
                            Debug.LogError($"Multiline message received for simple command: {pendingMessage} -> \"{string.Join("\n", message)}\"");
                        break;
                    case PendingStringMessage stringMessage:
                        stringMessage.HandleMessage(message[0]);
                        if (message.Count > 1)
                            Debug.LogError($"Multiline message received for simple command: {pendingMessage} -> \"{string.Join("\n", message)}\"");
                        break;
                    case PendingMultiMessage multiMessage:
                        // Multi-line requests receive every line gathered before the '>' prompt.
                        multiMessage.HandleMessage(message);
                        break;
                    case PendingSynchronousMessage synchronousMessage:
                        synchronousMessage.HandleMessage(message[0]);
                        if (message.Count > 1)
                            Debug.LogError($"Multiline message received for simple command: {pendingMessage} -> \"{string.Join("\n", message)}\"");
                        break;
                    default:
                        Debug.LogError($"Unsupported {nameof(PendingMessage)} of type {pendingMessage.GetType().FullName}: {pendingMessage}");
                        break;
                }
            }
            else
            {
                // No pending message, this is an unsolicited message from the Pod!
                // Handle this message
                HandleUnsolicitedMessage(message);
            }
        }

        /// <summary>
        /// Handles a message that was not requested; presumably a message sent by the Pod on its own.
        /// </summary>
        /// <param name="message">The lines of the received message.</param>
        public void HandleUnsolicitedMessage(List<string> message)
        {
            // Lines are joined with "\n" before they are delivered or queued.
            if (interceptMessages)
                interceptedMessages.Enqueue(string.Join("\n", message));
            else
                messageReceived(string.Join("\n", message));
        }

        /// <summary>
        /// Sends a message synchronously to the Pod, which provides its callback once the PodStream receives a message from the Pod in reply to the request.
        /// </summary>
        /// <param name="message">The message to send plus line termination.</param>
        /// <param name="responsePattern">The pattern that will appear at the start of any message that is a response to <see cref="message"/>.</param>
        /// <param name="expectedReply">The message expected in reply to <see cref="message"/>.</param>
        /// <param name="callback">The callback to call upon successful (<paramref name="expectedReply"/> received) or unsuccessful (no reply before timeout).</param>
        /// <param name="timeoutMS">The number of milliseconds to wait for a response to <see cref="message"/> before timing out.</param>
        public void SendSynchronousMessage(string message, string responsePattern, string expectedReply, Action<bool> callback, int timeoutMS = READ_TIMEOUT_MS)
        {
            // The pending entry is added before the message is queued for the communication loop,
            // so a quick reply always finds it. The callback later runs on the communication
            // task's thread with true only on an exact expectedReply match.
            var pendingMessage = new PendingSynchronousMessage(message, responsePattern, expectedReply, callback, timeoutMS);
            lock (pendingMessages)
            {
                pendingMessages.Add(pendingMessage);
                messagesToSend.Enqueue(message);
            }
        }

        /// <summary>
        /// Sends an asynchronous that simply waits for a response and checks it against a reply string.
        /// </summary>
        /// <param name="message">The message to send plus line termination.</param>
        /// <param name="responsePattern">The pattern that will appear at the start of any message that is a response to <see cref="message"/>.</param>
        /// <param name="expectedReply">The message expected in reply to <see cref="message"/>.</param>
        /// <param name="timeoutMS">The number of milliseconds to wait for a response to <see cref="message"/> before timing out.</param>
        public Task<bool> SendSimpleMessageAsync(string message, string responsePattern, string expectedReply, int timeoutMS = READ_TIMEOUT_MS)
        {
            var pendingMessage = new PendingSimpleMessage(message, responsePattern, expectedReply, timeoutMS);
            // The task resolves false on timeout and also on a "?" reply, because that also
            // matches the pattern but differs from expectedReply.
            lock (pendingMessages)
            {
                pendingMessages.Add(pendingMessage);
                messagesToSend.Enqueue(message);
            }
            return pendingMessage.messageHandledTaskSource.Task;
        }

        /// <summary>
        /// Sends an asynchronous message that waits for a response starting with <see cref="responsePattern"/> and returns the message it receives.
        /// </summary>
        /// <param name="message">The message to send plus line termination.</param>
        /// <param name="responsePattern">The pattern that will appear at the start of any message that is a response to <see cref="message"/>.</param>
        /// <param name="timeoutMS">The number of milliseconds to wait for a response to <see cref="message"/> before timing out.</param>
        public  Task<string> SendStringMessageAsync(string message, string responsePattern, int timeoutMS = READ_TIMEOUT_MS)
        {
            var pendingMessage = new PendingStringMessage(message, responsePattern, timeoutMS);
            // The task resolves to the first reply line, or to null on timeout.
            lock (pendingMessages)
            {
                pendingMessages.Add(pendingMessage);
                messagesToSend.Enqueue(message);
            }
            return pendingMessage.messageHandledTaskSource.Task;
        }

        /// <summary>
        /// Sends an asynchronous message that waits for a multi-line response starting with <paramref name="responsePattern"/>.
        /// </summary>
        /// <param name="message">The message to send plus line termination.</param>
        /// <param name="responsePattern">The pattern that will appear at the start of any message that is a response to <see cref="message"/>.</param>
        /// <param name="timeoutMS">The number of milliseconds to wait for a response to <see cref="message"/> before timing out.</param>
        /// <returns>The multiple lines found in response to the multi message, or null if it times out before being finished.</returns>
        public Task<string[]> SendMultiMessageAsync(string message, string responsePattern, int timeoutMS)
        {
            var pendingMessage = new PendingMultiMessage(message, responsePattern, timeoutMS);
            // The task resolves to all lines of the reply, or to null on timeout.
            lock (pendingMessages)
            {
                pendingMessages.Add(pendingMessage);
                messagesToSend.Enqueue(message);
            }
            return pendingMessage.messageHandledTaskSource.Task;
        }

        /// <summary>
        /// If there are any bytes to read from the Pod's port, reads as many a can (up to <see cref="READ_BUFFER_SIZE"/> - <see cref="readBufferIndex"/>) into <see cref="readBuffer"/> starting at <see cref="readBufferIndex"/>.
        /// Returns false if no bytes are available, true otherwise.
        /// </summary>
        private bool FetchNewData()
        {
            // Returning early when nothing is waiting keeps the Read call from blocking the loop.
            if (podPort.BytesToRead <= 0)
                return false;

            // Grab incoming data into the read buffer
            var read = podPort.BaseStream.Read(readBuffer, readBufferIndex, READ_BUFFER_SIZE - readBufferIndex);
            if (read == 0)
                return false;

            // The new bytes sit after any partial line kept from the previous call.
            readBufferIndex += read;

            return true;
        }
        #endregion

        #region Value Accessors

        /// <summary>
        /// Sets the value for a certain <paramref name="key"/> in the most recently known state of the Pod for this stream.
        /// </summary>
        /// <param name="key">The key to update the recorded state of.</param>
        /// <param name="value">The new value for the <paramref name="key"/> field.</param>
        private void UpdateValue(PodKey key, int value)
        {
            switch (key)
            {
                case PodKey.FirmwareVersion: FirmwareVersion = value; break;
                // Boolean keys are stored on the wire as integers: 0 means false and any other
                // value means true. GetValue maps them back to 1 or 0.
                case PodKey.RightMute: RightMute = value != 0; break;
                case PodKey.LeftMute: LeftMute = value != 0; break;
                case PodKey.RightPulsing: RightPulsing = value != 0; break;
                case PodKey.LeftPulsing: LeftPulsing = value != 0; break;
                case PodKey.RightSource: RightSource = (PodAudioSource)value; break;
                case PodKey.LeftSource: LeftSource = (PodAudioSource)value; break;
                case PodKey.RightAttenuation: RightAttenuation = value; break;
                case PodKey.LeftAttenuation: LeftAttenuation = value; break;
                case PodKey.RightFilterType: RightFilterType = value; break;
                case PodKey.LeftFilterType: LeftFilterType = value; break;
                case PodKey.RightPreampGain: RightPreampGain = value; break;
                case PodKey.LeftPreampGain: LeftPreampGain = value; break;
                case PodKey.RightFilterFreq: RightFilterFreq = value; break;
                case PodKey.LeftFilterFreq: LeftFilterFreq = value; break;
                case PodKey.SineFreq: SineFreq = value; break;
                case PodKey.MicSelect: MicSelectEna = value != 0; break;
                case PodKey.MemoryStoreIndex: MemoryStoreIndex = value; break;
                case PodKey.MemoryStoreValue: MemoryStoreValue = value; break;
                case PodKey.MemoryAutoIndex: MemoryAutoIndex = value != 0; break;
                case PodKey.SetSync: SetSync = value; break;
                case PodKey.PulsePresentTime: PulsePresentTime = value; break;
                case PodKey.PulseMuteTime: PulseMuteTime = value; break;
                case PodKey.LowerAttenuationLimit: LowerAttenuationLimit = value; break;
                case PodKey.UpperAttenuationLimit: UpperAttenuationLimit = value; break;
                case PodKey.SineFreqCal: SineFreqCal = value; break;
                case PodKey.RightFreqCal: RightFreqCal = value; break;
                case PodKey.LeftFreqCal: LeftFreqCal = value; break;
                case PodKey.RightVUMeter: RightVUMeter = value; break;
                case PodKey.LeftVUMeter: LeftVUMeter = value; break;
                case PodKey.DialCount: DialCount = value; break;
                case PodKey.KeysRead: KeysRead = value; break;
                case PodKey.DialReset: DialReset = value; break;
                // Every PodKey handled here must also be handled in GetValue. An unlisted key
                // throws.
                default: throw new Exception($"Unexpected Pod Key: {key}");
            }
        }

        /// <summary>
        /// Provides the value for a certain <paramref name="key"/> in the most recently known state of the Pod for this stream.
        /// </summary>
        /// <param name="key">The key to look up the recorded value state of.</param>
        /// <returns>The recorded state value for the given <paramref name="key"/>.</returns>
        private int GetValue(PodKey key)
        {
            return key switch
            {
                PodKey.FirmwareVersion => FirmwareVersion,
                PodKey.RightMute => RightMute ? 1 : 0,
                PodKey.LeftMute => LeftMute ? 1 : 0,
                PodKey.RightPulsing => RightPulsing ? 1 : 0,
                PodKey.LeftPulsing => LeftPulsing ? 1 : 0,
                PodKey.RightSource => (int)RightSource,
                PodKey.LeftSource => (int)LeftSource,
                PodKey.RightAttenuation => RightAttenuation,
                PodKey.LeftAttenuation => LeftAttenuation,
                PodKey.RightFilterType => RightFilterType,
                PodKey.LeftFilterType => LeftFilterType,
                PodKey.RightPreampGain => RightPreampGain,
                PodKey.LeftPreampGain => LeftPreampGain,
                PodKey.RightFilterFreq => RightFilterFreq,
                PodKey.LeftFilterFreq => LeftFilterFreq,
                PodKey.SineFreq => SineFreq,
                PodKey.MicSelect => MicSelectEna ? 1 : 0,
                PodKey.MemoryStoreIndex => MemoryStoreIndex,
                PodKey.MemoryStoreValue => MemoryStoreValue,
                PodKey.MemoryAutoIndex => MemoryAutoIndex ? 1 : 0,
                PodKey.SetSync => SetSync,
                PodKey.PulsePresentTime => PulsePresentTime,
                PodKey.PulseMuteTime => PulseMuteTime,
                PodKey.LowerAttenuationLimit => LowerAttenuationLimit,
                PodKey.UpperAttenuationLimit => UpperAttenuationLimit,
                PodKey.SineFreqCal => SineFreqCal,
                PodKey.RightFreqCal => RightFreqCal,
                PodKey.LeftFreqCal => LeftFreqCal,
                PodKey.RightVUMeter => RightVUMeter,
                PodKey.LeftVUMeter => LeftVUMeter,
                PodKey.DialCount => DialCount,
                PodKey.KeysRead => KeysRead,
                PodKey.DialReset => DialReset,
                _ => throw new Exception($"Unexpected Pod Key: {key}"),
            };
        }
        #endregion

        /// <summary>
        /// Loads the <see cref="PodManager.TranslateKey(PodKey)"/> value for all known <see cref="PodKey"/> parameters by sending the <see cref="Messages.Help"/> command.
        /// </summary>
        private async Task LoadState()
        {
            // HELP prints one parameter per line. The empty pattern takes the whole next reply,
            // with up to 6000 ms for it to arrive.
            var response = await SendMultiMessageAsync(Messages.Help, "", 6_000);
            if(response == null)
            {
                Debug.LogError("Failed to get expected response from HELP");
                return;
            }
            foreach (var line in response)
            {
                // Only the text before the first space is parsed, so the line "SS=0 sync" yields
                // the key "SS" and the value 0.
                var spaceIndex = line.IndexOf(" ");
                if (spaceIndex == -1)
                    throw new Exception("No space found in: " + line);

                var args = line.Substring(0, spaceIndex).Split('=');
                // Assumes the text before the space contains '='. A non-integer value makes
                // int.Parse throw, which ends loading.
                var val = int.Parse(args[1]);

                var key = PodManager.TranslateKey(args[0]);
                // PodKey.MAX is what TranslateKey returns for a name with no matching key. Such a
                // name is logged and skipped.
                if (key != PodKey.MAX)
                    UpdateValue(key, val);
                else
                    LogWarning("Unsupported PodKey: " + args[0]);
            }
        }

        public async Task DumpInfo()
        {
            // The INFO output is only written to the Unity console, and nothing is stored.
            string[] response = await SendMultiMessageAsync(Messages.Info, "", 6_000);
            if(response == null)
            {
                Debug.LogError("Failed to get expected response from INFO");
                return;
            }
            Debug.Log($"Info: \n{string.Join("\n", response)}");
        }

        /// <summary>
        /// Tries to update the Pod to the given <paramref name="value"/> for a certain <paramref name="key"/>.
        /// Updates the internal record of <paramref name="key"/>, restoring the old value if the update fails.
        /// </summary>
        /// <param name="key">The <see cref="PodKey"/> to try to update on the Pod.</param>
        /// <param name="value">The new value to set the Pod's key to.</param>
        /// <param name="showOutput">Whether or not to print output to the Unity console about whether the key update was successful or unsuccessful.</param>
        public async Task UpdateStateAsync(PodKey key, int value, bool showOutput = false)
        {
            // The stored value is changed before the Pod confirms it and is put back if the echo
            // does not match.
            int oldValue = GetValue(key);
            UpdateValue(key, value);
            var keyCode = PodManager.TranslateKey(key);
            var message = $"{keyCode}={value}";
            // The Pod is expected to echo the command exactly. For example, "KEY=15" must come
            // back as "KEY=15", matched by the "KEY" prefix.
            var success = await SendSimpleMessageAsync(message, keyCode, message);
            if(showOutput)
                Debug.Log($"Message \"{message}\" was " + (success ? "successful" : "unsuccessful"));
            if (!success)
            {
                UpdateValue(key, oldValue);
                Debug.LogError($"Message \"{message}\" Failed!");
            }
        }

        /// <summary>
        /// Same as UpdateStateAsync, but it returns at once. The rollback happens later inside the
        /// callback on the communication task.
        /// </summary>
        public void UpdateState(PodKey key, int value, bool showOutput = true)
        {
            int oldValue = GetValue(key);
            UpdateValue(key, value);
            var keyCode = PodManager.TranslateKey(key);
            var message = $"{keyCode}={value}";
            SendSynchronousMessage(message, keyCode, message, (success) =>
            {
                if (showOutput)
                    Debug.Log($"Message \"{message}\" was " + (success ? "successful" : "unsuccessful"));
                if (!success)
                {
                    UpdateValue(key, oldValue);
                    Debug.LogError($"Message \"{message}\" Failed!");
                }
            });
        }

        /// <summary>
        /// Converts a <paramref name="value"/> into a 0 or 1 int and calls <see cref="UpdateStateAsync(PodKey, int, bool)"/>.
        /// </summary>
        /// <param name="key">The key to update.</param>
        /// <param name="value">The value to update the key to in the Pod.</param>
        /// <returns>The task that will update</returns>
        public Task UpdateStateAsync(PodKey key, bool value)
        {
            // Only keys that UpdateValue stores as booleans are accepted, so callers cannot send 0
            // or 1 to a numeric key by mistake.
            switch (key)
            {
                case PodKey.RightMute:
                case PodKey.LeftMute:
                case PodKey.RightPulsing:
                case PodKey.LeftPulsing:
                case PodKey.MicSelect:
                case PodKey.MemoryAutoIndex:
                    break;

                default: throw new ArgumentException($"Unexpected PodKey for UpdateState to bool: {key}", nameof(key));
            }

            return UpdateStateAsync(key, value ? 1 : 0);
        }

        public void UpdateState(PodKey key, bool value)
        {
            switch (key)
            {
                case PodKey.RightMute:
                case PodKey.LeftMute:
                case PodKey.RightPulsing:
                case PodKey.LeftPulsing:
                case PodKey.MicSelect:
                case PodKey.MemoryAutoIndex:
                    break;

                default: throw new ArgumentException($"Unexpected PodKey for UpdateState to bool: {key}", nameof(key));
            }

            // This goes through the callback-based UpdateState, so console output defaults to on
            // here.
            UpdateState(key, value ? 1 : 0);
        }

        /// <summary>
        /// Converts a <paramref name="value"/> into an integer and calls <see cref="UpdateStateAsync(PodKey, int, bool)"/>.
        /// </summary>
        /// <param name="key">The key to update.</param>
        /// <param name="value">The value to update the key to in the Pod.</param>
        public Task UpdateStateAsync(PodKey key, PodAudioSource value)
        {
            // Only the source keys hold a PodAudioSource, and the enum value is sent as its
            // integer.
            switch (key)
            {
                case PodKey.RightSource:
                case PodKey.LeftSource:
                    break;

                default: throw new ArgumentException($"Unexpected PodKey for UpdateState to {nameof(PodAudioSource)}: {key}", nameof(key));
            }
        
            return UpdateStateAsync(key, (int)value);
        }

        #region Helpers and Cleanup

        private void LogDebug(string line)
        {
            // Debug lines go only to the file log, and only when exhaustiveLogging is on. The
            // other Log methods always write to the Unity console.
            if (!exhaustiveLogging)
                return;
            // Continuation lines are indented four spaces so that multi-line entries stay under
            // one timestamp.
            Logger.PushLine($"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] {line.Replace("\n", "\n    ")}");
        }

        private void Log(string line)
        {
            Debug.Log("Pod: " + line);
            if (!exhaustiveLogging)
                return;
            Logger.PushLine($"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] {line.Replace("\n", "\n    ")}");
        }

        private void LogWarning(string line)
        {
            Debug.LogWarning("Pod: " + line);
            if (!exhaustiveLogging)
                return;
            Logger.PushLine($"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] {line.Replace("\n", "\n    ")}");
        }

        private void LogError(string line)
        {
            Debug.LogError("Pod: " + line);
            if (!exhaustiveLogging)
                return;
            Logger.PushLine($"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] {line.Replace("\n", "\n    ")}");
        }

        private void LogException(Exception ex, string context)
        {
            // The exception always reaches the Unity console. The detailed breakdown goes to the
            // file only with exhaustiveLogging on.
            Debug.LogWarning($"Pod Exception caught for context {context}: {ex}");
            if (!exhaustiveLogging)
                return;
            var lines = new List<string>()
            {
                $"[{DateTime.Now:MM/dd/yyyy HH:mm:ss K}] Exception caught for context: {context}",
            };
            
            if (!string.IsNullOrEmpty(ex.Message))
            {
                lines.Add("  Message:");
                lines.Add(IndentString(ex.Message));
            }
            
            if (!string.IsNullOrEmpty(ex.Source))
            {
                lines.Add("  Source:");
                lines.Add(IndentString(ex.Source));
            }
            
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                lines.Add("  Trace:");
                lines.Add(IndentString(ex.StackTrace));
            }

            Logger.PushLines(lines.ToArray());
        }

        private static string IndentString(string input) => "    " + input.Replace("\n", "\n    ");

        /// <summary>
        /// Setting running to false lets the communication loop exit on its next check. The writer
        /// is disposed before the port it wraps.
        /// </summary>
        private void CleanUp()
        {
            running = false;
            podWriter?.Dispose();
            podWriter = null;
            if (podPort != null)
            {
                // Close is called only on an open port, and Dispose is called either way.
                if (podPort.IsOpen)
                    podPort.Close();
                podPort.Dispose();
                podPort = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Guards against running CleanUp twice when Dispose is called again.
            if (!disposedValue)
            {
                if (disposing)
                {
                    CleanUp();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Nested Class Definitions

        /// <summary>
        /// A message that was sent but not yet responded to.
        /// </summary>
        private abstract class PendingMessage
        {
            /// <summary>
            /// The message that was sent.
            /// </summary>
            public readonly string message;

            /// <summary>
            /// The pattern for a response to the <see cref="message"/>.
            /// </summary>
            public readonly string responsePattern;

            /// <summary>
            /// The time after which the message times out.
            /// </summary>
            public readonly DateTime messageTimeoutTime;

            /// <summary>
            /// Handles the timeout for this message.
            /// </summary>
            public abstract void HandleTimeout();

            /// <summary>
            /// Instantiates a message to receive <see cref="message"/> that responds with a message matching the <paramref name="responsePattern"/> 
            /// </summary>
            /// <param name="message">The message that was sent.</param>
            public PendingMessage(string message, string responsePattern, int timeoutMS)
            {
                this.message = message;
                this.responsePattern = responsePattern;
                // The deadline is fixed when the entry is created, so time spent waiting in the
                // send queue counts against the timeout.
                messageTimeoutTime = DateTime.Now + TimeSpan.FromMilliseconds(timeoutMS);
            }

            /// <summary>
            /// Checks if the <see cref="messageTimeoutTime"/> has elapsed.
            /// </summary>
            /// <returns>Whether the message has timed out.</returns>
            public bool IsTimedOut() => DateTime.Now > messageTimeoutTime;

            /// <summary>
            /// Checks if the given message matches the <see cref="responsePattern"/> or is the error reply for an unknown command, <see cref="Responses.UnknownCommand"/>.
            /// </summary>
            /// <param name="message">The message to check the pattern against.</param>
            /// <returns>Whether or not the <paramref name="message"/> matches the <see cref="responsePattern"/> for this message.</returns>
            public bool MatchesResponsePattern(string message) => message == Responses.UnknownCommand || message.StartsWith(responsePattern);

            /// <summary>
            /// Shows the sent command with the same '&gt;' prefix the Pod uses, as seen in error
            /// logs.
            /// </summary>
            public override string ToString() => $"> {message}";
        }

        /// <summary>
        /// A message that was sent off synchronously and with a callback that gets called when the message is handled.
        /// </summary>
        private class PendingSynchronousMessage : PendingMessage
        {
            /// <summary>
            /// The message expected in reply.
            /// </summary>
            public readonly string successMessage;

            /// <summary>
            /// The callback to call once the message has been handled.
            /// </summary>
            public readonly Action<bool> messageHandledCallback;

            public PendingSynchronousMessage(string message, string responsePattern, string successMessage, Action<bool> messageHandledCallback, int timeoutMS) : base(message, responsePattern, timeoutMS)
            {
                this.successMessage = successMessage;
                this.messageHandledCallback = messageHandledCallback;
            }

            /// <summary>
            /// The callback gets true only when the reply equals successMessage exactly. A null
            /// callback is allowed.
            /// </summary>
            public void HandleMessage(string message) => messageHandledCallback?.Invoke(message == successMessage);

            public override void HandleTimeout() => messageHandledCallback?.Invoke(false);
        }

        /// <summary>
        /// A message that was sent off asynchronously and that I simply want to wait for a result to see whether it succeeds.
        /// </summary>
        private class PendingSimpleMessage : PendingMessage
        {
            /// <summary>
            /// The message expected in reply.
            /// </summary>
            public readonly string successMessage;

            /// <summary>
            /// The task that will be handled when the message is handled.
            /// </summary>
            public readonly TaskCompletionSource<bool> messageHandledTaskSource = new TaskCompletionSource<bool>();

            public PendingSimpleMessage(string message, string responsePattern, string successMessage, int timeoutMS) : base(message, responsePattern, timeoutMS)
            {
                this.successMessage = successMessage;
            }

            /// <summary>
            /// Each entry is completed once, because it leaves pendingMessages before HandleMessage
            /// or HandleTimeout runs.
            /// </summary>
            public void HandleMessage(string message) => messageHandledTaskSource.SetResult(message == successMessage);

            public override void HandleTimeout() => messageHandledTaskSource.SetResult(false);
        }

        /// <summary>
        /// A message that was sent off asynchronously and want to wait for a string result.
        /// </summary>
        private class PendingStringMessage : PendingMessage
        {
            /// <summary>
            /// The task that will be handled when the message is handled.
            /// </summary>
            public readonly TaskCompletionSource<string> messageHandledTaskSource = new TaskCompletionSource<string>();

            public PendingStringMessage(string message, string responsePattern, int timeoutMS) : base(message, responsePattern, timeoutMS) { }

            /// <summary>
            /// The raw first line is returned, including a "?" reply.
            /// </summary>
            public void HandleMessage(string message) => messageHandledTaskSource.SetResult(message);

            public override void HandleTimeout() => messageHandledTaskSource.SetResult(null);
        }

        /// <summary>
        /// A message that was sent off asynchronously and requires multiple lines in response.
        /// </summary>
        private class PendingMultiMessage : PendingMessage
        {
            /// <summary>
            /// The task that will be handled when the message is handled.
            /// </summary>
            public readonly TaskCompletionSource<string[]> messageHandledTaskSource = new TaskCompletionSource<string[]>();

            public PendingMultiMessage(string message, string responsePattern, int timeoutMS) : base(message, responsePattern, timeoutMS) { }

            public void HandleMessage(List<string> messages) => messageHandledTaskSource.SetResult(messages.ToArray());

            /// <summary>
            /// null, not an empty array, signals a timeout, which is what LoadState and DumpInfo
            /// check for.
            /// </summary>
            public override void HandleTimeout() => messageHandledTaskSource.SetResult(null);
        }

        /// <summary>
        /// Definitions of the messages to send for transitioning the Pod to known states.
        /// </summary>
        static class Messages
        {
            /// <summary>
            /// Must be sent in to interact with the Pod.
            /// </summary>
            public const string Initialize = "INIT";
            /// <summary>
            /// Wake up the Pod and go back into ready state.
            /// </summary>
            public const string Wake = "WAKE";
            /// <summary>
            /// Switch between local and remote control.
            /// </summary>
            public const string Mode = "MODE";
            /// <summary>
            /// Acts as a synchronizing ping to the Pod.
            /// </summary>
            public const string Sync = "SS=0";
            /// <summary>
            /// Requests the pod to print out its various parameters.
            /// </summary>
            public const string Help = "HELP";
            /// <summary>
            /// Requests the pod to print out information about its firmware.
            /// </summary>
            public const string Info = "INFO";
        }

        /// <summary>
        /// Definitions of expected Pod responses.
        /// </summary>
        static class Responses
        {
            /// <summary>
            /// Message sent in response to successful initialization on the Pod.
            /// Expected in response to <see cref="Messages.Initialize"/>
            /// </summary>
            public const string InitializeSuccess = "INITOK";
            /// <summary>
            /// Message sent in response to Pod sending another message during initialization.
            /// </summary>
            public const string InitializeIdle = "IDLE";
            /// <summary>
            /// Message sent by the pod when it wakes up; expected after <see cref="Messages.Wake"/>.
            /// </summary>
            public const string WakeSuccess = "READY";
            /// <summary>
            /// Response expected from <see cref="Messages.Sync"/>.
            /// </summary>
            public const string SyncResponse = "SS=0";
            /// <summary>
            /// Response when an unknown command is received.
            /// </summary>
            public const string UnknownCommand = "?";
        }
        #endregion
    }
}
