/*
 * Talks to a serial-connected instrument through framed, CRC-checked commands, downloads the run
 * blocks it stores, groups them into samples and writes each sample to a CSV file. SendCommand
 * frames text with BuildCommand, writes it with SendBuffer, collects the answer with ReadReply,
 * checks it with CheckBlock and takes the text out with GetStringFromBuffer. DownloadInstrument
 * reads the serial number, asks for a block count and fetches every block. It then reads the
 * serial number again and parses the blocks into SampleRecord and EventRecord objects in
 * sampleRecords, which WriteInfoToDrive saves. SearchForInstrument uses serial number and model
 * queries to detect a unit and stores lastFoundSerialNumber, which later names the output files.
 * The port settings are read from the INI file and saved back to it.
 */
namespace FenveNor.InstrumentModel.ApexModel
{
    using FenveNor.FormattingModel;
    using FenveNor.IniFileModel;
    using FenveNor.ResourceModel;
    using FenveNor.SerialPortModel;
    using FenveNor.VersionModel;
    using System;
    using System.Collections;
    using System.Drawing;
    using System.IO;

    /// <summary>
    /// The port and sampleRecords fields are shared by all members. SendCommand,
    /// SearchForInstrument and DownloadInstrument each open the port themselves and close it on
    /// their normal return paths.
    /// </summary>
    public class Apex : Instrument
    {
        /// <summary>
        /// Passes quick as false, so the command gets up to five attempts.
        /// </summary>
        public bool SendCommand(string command, bool waitForReply, out string reply, out bool ackReply)
        {
            return this.SendCommand(command, false, waitForReply, out reply, out ackReply);
        }

        /// <summary>
        /// Sends one framed command and, when asked, waits for a framed reply. reply and ackReply
        /// are set only from a reply that passes the CRC check and carries ACK_RESPONSE_BYTE in its
        /// second byte. Otherwise reply stays null and ackReply stays false.
        /// </summary>
        public bool SendCommand(string command, bool quick, bool waitForReply, out string reply, out bool ackReply)
        {
            bool sendOK = false;
            // Five attempts normally, one in quick mode. Each attempt that ends without an
            // acknowledged reply uses one up.
            int sendRetries = 5;
            if (quick)
            {
                sendRetries = 1;
            }
            reply = null;
            ackReply = false;
            // The frame is built once and resent unchanged on each attempt.
            byte[] buf = this.BuildCommand(command);
            // If the port will not open, sendRetries stays above zero and sendOK stays false, so
            // the result is false and reply stays null.
            if (this.port.Open())
            {
                while (sendRetries > 0)
                {
                    if (this.SendBuffer(buf))
                    {
                        sendOK = true;
                        if (waitForReply)
                        {
                            byte[] rpbuf = this.ReadReply();
                            // A reply that times out or fails the CRC costs an attempt, just like
                            // a refused one.
                            if ((rpbuf != null) && this.CheckBlock(ref rpbuf))
                            {
                                if (rpbuf[1] == ACK_RESPONSE_BYTE)
                                {
                                    ackReply = true;
                                    reply = this.GetStringFromBuffer(ref rpbuf);
                                    // Leaving the loop here is the only way sendRetries can stay
                                    // above zero after the loop. The check below relies on that to
                                    // tell success from failure.
                                    break;
                                }
                                ackReply = false;
                            }
                        }
                    }
                    sendRetries--;
                }
                this.port.Close();
            }
            // Example: quick with an acknowledged first reply gives break with sendRetries 1 and a
            // true result. Quick with no acknowledgement counts down to 0 and returns false. So
            // true always means an acknowledged reply was received.
            if (sendRetries == 0)
            {
                return false;
            }
            return sendOK;
        }

        /// <summary>
        /// Uses the full five attempts. DownloadInstrument calls it before and after the block
        /// transfer.
        /// </summary>
        public string ReadSerialNumber()
        {
            return this.ReadSerialNumber(false);
        }

        /// <summary>
        /// Returns null when no acknowledged reply arrives. Otherwise it strips trailing carriage
        /// returns and drops the first character when more than one remains. For example, a reply
        /// of "Ab12\r" gives "b12".
        /// </summary>
        public string ReadSerialNumber(bool quick)
        {
            string reply = null;
            bool ackReply;
            this.SendCommand(GLSERIAL_COMMAND, quick, true, out reply, out ackReply);
            if (reply != null)
            {
                reply = reply.TrimEnd(new char[] { '\r' });
                if (reply.Length > 1)
                {
                    reply = reply.Substring(1);
                }
            }
            return reply;
        }

        /// <summary>
        /// The sequence is: serial number, header block 0 with the block count, blocks 1..count,
        /// serial number again, then parsing and file writing. Sample data is replaced only when
        /// every block arrived and the serial number did not change. The counts and serial numbers
        /// stored along the way stay set even when the download fails.
        /// </summary>
        protected override EDownloadResult DownloadInstrument()
        {
            string command;
            string reply;
            bool ackReply;
            bool sendOK;
            int blockCount;
            ArrayList blocks = new ArrayList();
            if (this.port.Open())
            {
                // Kept for comparison with the serial number read after the transfer, so a unit
                // swapped during the download is detected.
                string serialNumber = this.ReadSerialNumber();
                this.lastStartSerialNumber = serialNumber;
                // The header request is tried with the index written as "0", "00" and "000", in
                // that order. The first acknowledged form is used.
                command = GDATA_COMMAND + "0" + COMMAND_TERMINATION;
                sendOK = this.SendCommand(command, true, out reply, out ackReply);
                if (!sendOK || !ackReply)
                {
                    command = GDATA_COMMAND + "00" + COMMAND_TERMINATION;
                    sendOK = this.SendCommand(command, true, out reply, out ackReply);
                    if (!sendOK || !ackReply)
                    {
                        command = GDATA_COMMAND + "000" + COMMAND_TERMINATION;
                        sendOK = this.SendCommand(command, true, out reply, out ackReply);
                    }
                }
                // SendCommand sets reply only for an acknowledged reply, so null here means none
                // of the three header requests was acknowledged.
                if (reply == null)
                {
                    this.port.Close();
                    return EDownloadResult.BAD_COMMUNICATIONS;
                }
                // The block count is the third comma-separated field. For example, a header of
                // "a,b,12" gives 12 blocks. Fewer than three fields or a value that is not a
                // number counts as a communication failure.
                string[] headerFields = reply.Split(new char[] { ',' });
                if (headerFields.Length < 3)
                {
                    this.port.Close();
                    return EDownloadResult.BAD_COMMUNICATIONS;
                }
                if (!int.TryParse(headerFields[2], out blockCount))
                {
                    this.port.Close();
                    return EDownloadResult.BAD_COMMUNICATIONS;
                }
                // A count of zero is reported as an empty instrument, not as an error.
                if (blockCount == 0)
                {
                    this.port.Close();
                    return EDownloadResult.INSTRUMENT_EMPTY;
                }
                MainForm.Instance.UpdateStatus(null, Strings.SRGeneral.DownloadBlockXOfY(0, blockCount), null, 0, blockCount, 0, MainForm.EProgressShow.SHOW);
                // Data blocks are numbered from 1 because index 0 returns the header.
                for (int blockIndex = 1; blockIndex <= blockCount; blockIndex++)
                {
                    // For block 7 the commands tried are "gdata(7)\r", then "gdata(07)\r", then
                    // "gdata(007)\r". From index 100 upward the three forms are the same text, so
                    // the same command is simply sent three times.
                    command = GDATA_COMMAND + blockIndex.ToString("0") + COMMAND_TERMINATION;
                    sendOK = this.SendCommand(command, true, out reply, out ackReply);
                    if (!sendOK || !ackReply)
                    {
                        command = GDATA_COMMAND + blockIndex.ToString("00") + COMMAND_TERMINATION;
                        sendOK = this.SendCommand(command, true, out reply, out ackReply);
                        if (!sendOK || !ackReply)
                        {
                            command = GDATA_COMMAND + blockIndex.ToString("000") + COMMAND_TERMINATION;
                            sendOK = this.SendCommand(command, true, out reply, out ackReply);
                        }
                    }
                    // The first block that no form of the command could fetch ends the loop. Later
                    // blocks are not requested, and the shortfall is caught by the count check
                    // below.
                    if (reply == null)
                    {
                        break;
                    }
                    // Drops the last character of each block's text before it is stored.
                    if (reply.Length > 0)
                    {
                        reply = reply.Substring(0, reply.Length - 1);
                    }
                    blocks.Add(reply);
                    MainForm.Instance.UpdateStatus(null, Strings.SRGeneral.DownloadBlockXOfY(blockIndex, blockCount), null, 0, blockCount, blockIndex, MainForm.EProgressShow.UNCHANGED);
                }
                MainForm.Instance.UpdateStatus(null, string.Empty, null, -1, -1, -1, MainForm.EProgressShow.HIDE);
                // The expected and received block counts are recorded before the completeness
                // check, so they are available after an incomplete download too.
                this.lastDownloadRunCount = blockCount;
                this.lastDownloadRecoveredCount = blocks.Count;
                if (blocks.Count != blockCount)
                {
                    this.port.Close();
                    return EDownloadResult.DOWNLOAD_INCOMPLETE;
                }
                // A serial number that differs from the one read at the start means the unit
                // changed during the transfer. The data is then thrown away.
                string serialNumberAfter = this.ReadSerialNumber();
                this.lastEndSerialNumber = serialNumberAfter;
                if (serialNumber != serialNumberAfter)
                {
                    this.port.Close();
                    return EDownloadResult.INSTRUMENT_CHANGED;
                }
                this.port.Close();
                // Earlier sample data is cleared only here, after the transfer was complete and
                // consistent.
                this.sampleRecords.Clear();
                SampleRecord sampleRecord = new SampleRecord();
                SampleRecord.EventRecord eventRecord = null;
                // Fields follow the EFields order: type, run number, date, time, pump-on duration,
                // duration, flow rate, temperature and error code. A block with fewer than nine
                // comma fields throws IndexOutOfRangeException, which is not caught in this
                // method.
                foreach (string blockText in blocks)
                {
                    eventRecord = new SampleRecord.EventRecord();
                    string[] fields = blockText.Split(new char[] { ',' });
                    eventRecord.SetRunNumber(fields[1]);
                    eventRecord.sampleType = new SampleRecord.EventRecord.SampleTypeClass(fields[0]);
                    // Date and time are joined with a comma so the text matches the fixed
                    // character positions ConvertToDateTime reads.
                    eventRecord.startTime = new SampleRecord.EventRecord.ApexDateTime(fields[2] + "," + fields[3]);
                    eventRecord.duration = new LongHourTimeSpan(fields[5]);
                    // The end time is derived as start time plus duration, not read from the
                    // block.
                    eventRecord.endTime = new SampleRecord.EventRecord.ApexDateTime(eventRecord.startTime.AddMilliseconds(eventRecord.duration.TotalMilliseconds));
                    eventRecord.pumpOnDuration = new LongHourTimeSpan(fields[4]);
                    eventRecord.flowRate = new SampleRecord.EventRecord.FlowRateClass(fields[6]);
                    eventRecord.temperature = new SampleRecord.EventRecord.TemperatureClass(fields[7]);
                    // The validity flag that SetError returns is not used. An unknown code is
                    // stored as an invalid NO_ERROR.
                    eventRecord.SetError(fields[8]);
                    // An event with run number 1 starts a new sample once the current one holds
                    // events. For example, run numbers 1,2,3,1,2 give two samples with three and
                    // two events. An unparsable run number stays 0 and never starts a sample.
                    if ((eventRecord.RunNumber == 1) && (sampleRecord.EventCount > 0))
                    {
                        this.sampleRecords.Add(sampleRecord);
                        sampleRecord = new SampleRecord();
                    }
                    sampleRecord.events.Add(eventRecord);
                }
                // Adds the last sample, which the loop leaves open.
                if (sampleRecord.EventCount > 0)
                {
                    this.sampleRecords.Add(sampleRecord);
                }
                // Summary fields such as volume and average temperature are only valid after this
                // pass.
                foreach (SampleRecord record in this.sampleRecords)
                {
                    record.RecalculateSampleInfo();
                }
                // Files are written only after a complete and consistent download. A file that
                // cannot be written fails the download.
                try
                {
                    this.WriteInfoToDrive();
                }
                catch (Exception)
                {
                    return EDownloadResult.UNRESOLVED_ERROR;
                }
            }
            else
            {
                return EDownloadResult.PORT_UNAVAILABLE;
            }
            return EDownloadResult.OK;
        }

        /// <summary>
        /// Frame layout: SYNC_BYTE, ACK_BYTE, the size byte, the command characters padded with
        /// zeros to the block size, then a two-byte CRC, high byte first. For example, "glserial\r"
        /// has 9 characters, so it is padded to 16 and the frame is 16 + 5 = 21 bytes.
        /// </summary>
        private byte[] BuildCommand(string command)
        {
            // The command may hold at most 64 characters, because the work buffer holds only
            // MAX_PACKET_SIZE (69) bytes. Each character is stored as its low byte.
            int minBlockSize = this.CalcBlockSizeMin(command.Length);
            byte[] buf = new byte[MAX_PACKET_SIZE];
            Array.Clear(buf, 0, buf.Length);
            buf[0] = SYNC_BYTE;
            buf[1] = ACK_BYTE;
            // The size code goes in the low four bits together with 0x40. CalcBufferBlockSize
            // masks off the upper bits when it reads the size back.
            buf[2] = (byte) (0x40 | this.CalcBlockSizeCode(minBlockSize));
            // Bytes after the command keep the zeros from the cleared buffer, and the CRC includes
            // them as padding.
            int bufIdx = 3;
            foreach (char c in command)
            {
                buf[bufIdx++] = (byte) c;
            }
            // The CRC covers the ACK byte, the size byte and every data byte (minBlockSize + 2
            // bytes from index 1). The sync byte is not included.
            ushort crc = this.CalculateCRC(ref buf, 1, (ushort) (minBlockSize + 2));
            buf[minBlockSize + 3] = (byte) (crc >> 8);
            buf[minBlockSize + 4] = (byte) crc;
            // Only the used part of the frame is returned, for example 21 of the 69 bytes for a
            // 16-byte block.
            byte[] returnBuf = new byte[minBlockSize + 5];
            Array.Copy(buf, 0, returnBuf, 0, returnBuf.Length);
            return returnBuf;
        }

        /// <summary>
        /// Rounds a command length up to a block size: 0–8 stay exact, 9–15 become 16, 16–32 become
        /// 32, and anything longer becomes 64. For example, "gmodel\r" (7 characters) stays 7,
        /// which gives a 12-byte frame.
        /// </summary>
        private byte CalcBlockSizeMin(int length)
        {
            if (length <= 8)
            {
                return (byte) length;
            }
            if (length < 16)
            {
                return 16;
            }
            if (length <= 32)
            {
                return 32;
            }
            return 64;
        }

        /// <summary>
        /// Codes 0–8 stand for their own size, and codes 9, 10 and 11 stand for 16, 32 and 64.
        /// BuildCommand passes only values from CalcBlockSizeMin, and for those CalcBufferBlockSize
        /// maps the code back to the same size.
        /// </summary>
        private byte CalcBlockSizeCode(int length)
        {
            if (length <= 8)
            {
                return (byte) length;
            }
            if (length <= 16)
            {
                return 9;
            }
            if (length <= 32)
            {
                return 10;
            }
            return 11;
        }

        /// <summary>
        /// Masking to the low four bits removes the 0x40 flag. Codes 11 to 15 all give 64.
        /// </summary>
        private int CalcBufferBlockSize(byte blockSizeCode)
        {
            blockSizeCode = (byte) (blockSizeCode & 15);
            if (blockSizeCode <= 8)
            {
                return blockSizeCode;
            }
            if (blockSizeCode == 9)
            {
                return 16;
            }
            if (blockSizeCode == 10)
            {
                return 32;
            }
            return 64;
        }

        /// <summary>
        /// Checks only the length against the size code and the CRC. The sync byte and the response
        /// byte are not checked here, so SendCommand checks the response byte itself.
        /// </summary>
        private bool CheckBlock(ref byte[] buffer)
        {
            if (buffer == null)
            {
                return false;
            }
            if (buffer.Length < 3)
            {
                return false;
            }
            int minBlockSize = this.CalcBufferBlockSize(buffer[2]);
            // A frame must hold the three header bytes, the data block and two CRC bytes. For
            // example, size code 9 needs at least 21 bytes.
            if (buffer.Length < (minBlockSize + 5))
            {
                return false;
            }
            ushort crcCheck = this.CalculateCRC(ref buffer, 1, (ushort) (minBlockSize + 2));
            // The received CRC is read high byte first, the same order BuildCommand writes it.
            ushort crcReply = (ushort) ((buffer[minBlockSize + 3] << 8) | buffer[minBlockSize + 4]);
            if (crcCheck != crcReply)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// This is a 16-bit, table-driven CRC processed most-significant byte first, with a
        /// starting value of 0. The table entries are short, and the ushort arithmetic keeps only the
        /// low 16 bits of each step. iLength counts bytes from startIndex, and the caller must make
        /// sure data holds startIndex + iLength bytes.
        /// </summary>
        private ushort CalculateCRC(ref byte[] data, int startIndex, ushort iLength)
        {
            ushort buffIndex = (ushort) startIndex;
            ushort crc = 0;
            while (iLength > 0)
            {
                byte tmp = (byte) (crc >> 8);
                tmp ^= data[buffIndex];
                crc <<= 8;
                crc ^= (ushort) crcTable[tmp];
                buffIndex++;
                iLength--;
            }
            return crc;
        }

        /// <summary>
        /// Closes the port only when one exists.
        /// </summary>
        protected override void ClosePortToInstrument()
        {
            if (this.port != null)
            {
                this.port.Close();
            }
        }

        /// <summary>
        /// Uses a single quick serial-number request so that detection is fast. A unit whose serial
        /// number matches the last detection gives FOUND_SAME without a model query.
        /// </summary>
        protected override EDetection SearchForInstrument()
        {
            EDetection foundStatus = EDetection.FOUND_NO;
            if (this.port.Open())
            {
                string serialNumber = this.ReadSerialNumber(true);
                if (serialNumber != null)
                {
                    if (serialNumber == this.lastFoundSerialNumber)
                    {
                        foundStatus = EDetection.FOUND_SAME;
                    }
                    else
                    {
                        string model = this.ReadModel();
                        // A unit of a model that is not permitted leaves the result FOUND_NO and
                        // lastFoundSerialNumber unchanged, so the next search queries its model
                        // again.
                        if (this.IsPermittedModel(model))
                        {
                            this.lastFoundSerialNumber = serialNumber;
                            foundStatus = EDetection.FOUND_DIFFERENT;
                        }
                    }
                }
                else
                {
                    // No answer clears the stored detection through ScrapLastDetection, so the
                    // next unit found, even the same one, counts as different.
                    this.ScrapLastDetection();
                    foundStatus = EDetection.FOUND_NO;
                }
                this.port.Close();
            }
            else
            {
                // PORT_BUSY means the port could not be opened. It does not mean the instrument
                // was absent.
                foundStatus = EDetection.PORT_BUSY;
            }
            return foundStatus;
        }

        /// <summary>
        /// After writing, this waits up to one second (10,000,000 ticks of 100 ns) for
        /// the transmit queue to empty. Sleep(0) only yields the time slice, so the wait is a busy
        /// poll. The result is always true, whatever the queue state.
        /// </summary>
        private bool SendBuffer(byte[] buffer)
        {
            this.port.WriteBinary(buffer);
            // 10,000,000 ticks is one second.
            long startTime = DateTime.Now.Ticks + 10000000L;
            while (DateTime.Now.Ticks < startTime)
            {
                if (this.port.BytesUsedTQ <= 0)
                {
                    break;
                }
                System.Threading.Thread.Sleep(0);
            }
            return true;
        }

        /// <summary>
        /// Copies the data block that follows the three header bytes and trims trailing spaces. It
        /// returns null if the buffer is shorter than the size code requires. In SendCommand it
        /// runs only after CheckBlock has confirmed that length.
        /// </summary>
        private string GetStringFromBuffer(ref byte[] buffer)
        {
            int bufferBlockSize = this.CalcBufferBlockSize(buffer[2]);
            if (buffer.Length >= (bufferBlockSize + 5))
            {
                byte[] dataBuffer = new byte[bufferBlockSize];
                Array.Copy(buffer, 3, dataBuffer, 0, bufferBlockSize);
                string reply = FenveNor.ConversionModel.Conversion.ByteArrayToString(dataBuffer);
                return reply.TrimEnd(new char[] { ' ' });
            }
            return null;
        }

        /// <summary>
        /// The comparison ignores case. A null model compares unequal to every entry, so it is
        /// rejected.
        /// </summary>
        protected override bool IsPermittedModel(string model)
        {
            foreach (string permittedModel in PERMITTED_MODELS)
            {
                if (string.Compare(model, permittedModel, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects serial chunks for up to one second, polling every 10 ms. Once three bytes have
        /// arrived, the size byte sets the expected frame length (block size + 5). The result is
        /// null on timeout, or when the buffer fills without a full frame.
        /// </summary>
        private byte[] ReadReply()
        {
            int bufCount = 0;
            byte[] buffer = new byte[MAX_PACKET_SIZE];
            int bufferLength = buffer.Length;
            bool replyOK = false;
            bool getLength = true;
            Array.Clear(buffer, 0, buffer.Length);
            // 10,000,000 ticks is one second.
            long endTime = DateTime.Now.Ticks + 10000000L;
            while (DateTime.Now.Ticks < endTime)
            {
                byte[] rbuf = this.port.ReadBinary();
                if (rbuf != null)
                {
                    // Copying is capped at the free space, so chunks never write past the 69-byte
                    // buffer.
                    int copyLength = Math.Min(buffer.Length - bufCount, rbuf.Length);
                    Array.Copy(rbuf, 0, buffer, bufCount, copyLength);
                    bufCount += copyLength;
                    if ((bufCount >= 3) && getLength)
                    {
                        bufferLength = this.CalcBufferBlockSize(buffer[2]) + 5;
                        getLength = false;
                    }
                    // Any bytes after the expected frame length are left out of the returned
                    // array.
                    if (bufCount >= bufferLength)
                    {
                        replyOK = true;
                        break;
                    }
                }
                if (bufCount >= buffer.Length)
                {
                    break;
                }
                System.Threading.Thread.Sleep(10);
            }
            byte[] returnBuf = null;
            if (replyOK)
            {
                returnBuf = new byte[bufferLength];
                Array.Copy(buffer, 0, returnBuf, 0, returnBuf.Length);
            }
            return returnBuf;
        }

        /// <summary>
        /// Null unless the reply is acknowledged and not empty. The last character is removed, so a
        /// four-character reply keeps its first three.
        /// </summary>
        protected override string ReadModel()
        {
            string model = null;
            string reply;
            bool ackReply;
            if (this.SendCommand(GMODEL_COMMAND, true, out reply, out ackReply) && ackReply && reply != null && reply.Length > 0)
            {
                model = reply.Substring(0, reply.Length - 1);
            }
            return model;
        }

        /// <summary>
        /// Writes one line in the form "name","value". The value is written as given.
        /// </summary>
        private static void WriteQuotedStrings(ref StreamWriter writer, string name, string value)
        {
            string line = '"' + name + "\",\"" + value + '"';
            writer.WriteLine(line);
        }

        /// <summary>
        /// This writes one CSV per sample into virtualFolder and does nothing when the folder is
        /// null. A file that fails to write is closed, and the error is passed on to the caller.
        /// </summary>
        public override void WriteInfoToDrive()
        {
            if (this.virtualFolder != null)
            {
                int runIndex = 0;
                foreach (SampleRecord sampleRecord in this.sampleRecords)
                {
                    MainForm.Instance.UpdateStatus(null, Strings.SRGeneral.WriteRunXOfY(runIndex + 1, this.sampleRecords.Count), null, 0, 1, 0, MainForm.EProgressShow.SHOW);
                    // The file is named after the serial number from the last detection and the
                    // sample's start time, for example "<serial>_yyyy-MM-dd_HH-mm-ss.csv".
                    string filePath = this.virtualFolder + Path.DirectorySeparatorChar + sampleRecord.BuildFilename(this.lastFoundSerialNumber) + SampleRecord.EXTENSION;
                    StreamWriter logWriter = null;
                    try
                    {
                        // An existing file with the same name is overwritten, because append is
                        // false.
                        logWriter = new StreamWriter(filePath, false);
                        // File layout: the <ApexData> line, the version line, the sample's summary
                        // block, then one numbered event block per event.
                        logWriter.WriteLine(FILE_HEADER);
                        WriteQuotedStrings(ref logWriter, FILE_VERSION, VersionClass.SHORT_VERSION_NUMBER);
                        sampleRecord.WriteInfoToFile(ref logWriter);
                        // Event numbers start at 1 and give the <EventN> block tags.
                        int eventNumber = 1;
                        // Progress is updated about 100 times per file. With 450 events,
                        // progressUpdateMod = 4, so every 4th event triggers an update. Below 100
                        // events, progressUpdateMod is forced to 1
                        // to avoid dividing by zero.
                        int progressUpdateMod = sampleRecord.events.Count / 100;
                        if (progressUpdateMod == 0)
                        {
                            progressUpdateMod = 1;
                        }
                        MainForm.Instance.UpdateStatus(0, sampleRecord.events.Count, 0);
                        foreach (SampleRecord.EventRecord eventRecord in sampleRecord.events)
                        {
                            // The check uses the number before the increment in the call below, so
                            // the first update happens when eventNumber equals progressUpdateMod.
                            if ((eventNumber % progressUpdateMod) == 0)
                            {
                                MainForm.Instance.UpdateStatus(eventNumber);
                            }
                            eventRecord.WriteInfoToFile(ref logWriter, eventNumber++);
                        }
                        // Setting the final count makes the bar reach the end even when the event
                        // count is not a multiple of progressUpdateMod.
                        MainForm.Instance.UpdateStatus(sampleRecord.events.Count);
                        logWriter.Flush();
                        logWriter.Close();
                        logWriter = null;
                    }
                    catch (Exception)
                    {
                        if (logWriter != null)
                        {
                            logWriter.Close();
                        }
                        // Rethrowing stops the writing, so later samples get no file.
                        // DownloadInstrument turns the exception into UNRESOLVED_ERROR.
                        throw;
                    }
                    runIndex++;
                }
            }
        }

        protected override Icon InstrumentIcon
        {
            get
            {
                return Resource.GetIcon("Icons.Apex.ico");
            }
        }

        /// <summary>
        /// In the option tab, port index 0 stands for the USB interface. Any other index means a
        /// named serial port.
        /// </summary>
        protected override InstrumentOptionTab OptionTab
        {
            get
            {
                ApexOptionTab tab = new ApexOptionTab(this) {
                    ActiveInSearch = this.activeInSearch
                };
                string[] systemPorts = this.port.SystemPorts;
                tab.Ports = systemPorts;
                if (this.port.UseUsbInterface)
                {
                    tab.PortIndex = 0;
                    return tab;
                }
                // The tab receives the port name and selects the matching entry itself.
                tab.PortString = this.port.PortName;
                return tab;
            }
            // A null value is ignored. Otherwise the settings are applied to the port and saved to
            // the INI file at once.
            set
            {
                if (value != null)
                {
                    this.activeInSearch = ((ApexOptionTab) value).ActiveInSearch;
                    int portIndex = ((ApexOptionTab) value).PortIndex;
                    string portString = ((ApexOptionTab) value).PortString;
                    if (portIndex == 0)
                    {
                        this.port.UseUsbInterface = true;
                    }
                    else
                    {
                        this.port.UseUsbInterface = false;
                        this.port.PortName = portString;
                    }
                    // The port name is saved even in USB mode, so the last serial port name is
                    // kept for a later switch back.
                    IniFile.WriteBool(IniFile.APEX, IniFile.ACTIVE_IN_SEARCH, this.activeInSearch);
                    IniFile.WriteString(IniFile.APEX, IniFile.PORT, this.port.PortName);
                    IniFile.WriteBool(IniFile.APEX, IniFile.USE_USB_INTERFACE, this.port.UseUsbInterface);
                }
            }
        }

        private const string FILE_HEADER = "<ApexData>";
        public const string DEFAULT_PORT = "COM1";
        /// <summary>
        /// Model strings that SearchForInstrument accepts, compared without regard to case.
        /// </summary>
        public static string[] PERMITTED_MODELS = new string[] { "510", "511" };
        /// <summary>
        /// Closes the parenthesis opened by GDATA_COMMAND, for example "gdata(" + "5" + ")\r".
        /// </summary>
        public const string COMMAND_TERMINATION = ")\r";
        public const string GLSERIAL_COMMAND = "glserial\r";
        public const string GMODEL_COMMAND = "gmodel\r";
        public const string GDATA_COMMAND = "gdata(";
        /// <summary>
        /// The largest block (64) plus five framing bytes: sync, ACK, size and two CRC bytes.
        /// </summary>
        public const int MAX_PACKET_SIZE = 69;
        public const byte SYNC_BYTE = 0x54;
        public const byte ACK_BYTE = 1;
        /// <summary>
        /// Only this value in the second reply byte counts as acknowledgement. Any other value
        /// counts as a refusal.
        /// </summary>
        public const byte ACK_RESPONSE_BYTE = 2;
        public const byte NACK_RESPONSE_BYTE = 3;
        public const char FILE_QUOTE_CHAR = '"';
        public const char FILE_SEPERATOR_CHAR = ',';
        public const char HEADER_END_CHAR = '>';
        public const string FILE_VERSION = "Version";
        protected SerialPort port = new SerialPort();
        protected SampleRecordCollection sampleRecords = new SampleRecordCollection();
        /// <summary>
        /// Holds 256 entries, one for each byte value; CalculateCRC uses it as a lookup.
        /// </summary>
        private static short[] crcTable = new short[] {
            0, 4129, 8258, 12387, 16516, 20645, 24774, 28903, -32504, -28375, -24246, -20117, -15988, -11859, -7730, -3601,
            4657, 528, 12915, 8786, 21173, 17044, 29431, 25302, -27847, -31976, -19589, -23718, -11331, -15460, -3073, -7202,
            9314, 13379, 1056, 5121, 25830, 29895, 17572, 21637, -23190, -19125, -31448, -27383, -6674, -2609, -14932, -10867,
            13907, 9842, 5649, 1584, 30423, 26358, 22165, 18100, -18597, -22662, -26855, -30920, -2081, -6146, -10339, -14404,
            18628, 22757, 26758, 30887, 2112, 6241, 10242, 14371, -13876, -9747, -5746, -1617, -30392, -26263, -22262, -18133,
            23285, 19156, 31415, 27286, 6769, 2640, 14899, 10770, -9219, -13348, -1089, -5218, -25735, -29864, -17605, -21734,
            27814, 31879, 19684, 23749, 11298, 15363, 3168, 7233, -4690, -625, -12820, -8755, -21206, -17141, -29336, -25271,
            32407, 28342, 24277, 20212, 15891, 11826, 7761, 3696, -97, -4162, -8227, -12292, -16613, -20678, -24743, -28808,
            -28280, -32343, -20022, -24085, -12020, -16083, -3762, -7825, 4224, 161, 12482, 8419, 20484, 16421, 28742, 24679,
            -31815, -27752, -23557, -19494, -15555, -11492, -7297, -3234, 689, 4752, 8947, 13010, 16949, 21012, 25207, 29270,
            -18966, -23093, -27224, -31351, -2706, -6833, -10964, -15091, 13538, 9411, 5280, 1153, 29798, 25671, 21540, 17413,
            -22565, -18438, -30823, -26696, -6305, -2178, -14563, -10436, 9939, 14066, 1681, 5808, 26199, 30326, 17941, 22068,
            -9908, -13971, -1778, -5841, -26168, -30231, -18038, -22101, 22596, 18533, 30726, 26663, 6336, 2273, 14466, 10403,
            -13443, -9380, -5313, -1250, -29703, -25640, -21573, -17510, 19061, 23124, 27191, 31254, 2801, 6864, 10931, 14994,
            -722, -4849, -8852, -12979, -16982, -21109, -25112, -29239, 31782, 27655, 23652, 19525, 15522, 11395, 7392, 3265,
            -4321, -194, -12451, -8324, -20581, -16454, -28711, -24584, 28183, 32310, 20053, 24180, 11923, 16050, 3793, 7920
        };

        /// <summary>
        /// Reads the search flag, port name and USB choice from the INI file. The defaults are: not
        /// active in search, DEFAULT_PORT, and USB on. It then sets 9600 baud, 8 data bits, no
        /// parity, 2 stop bits and no flow control.
        /// </summary>
        public Apex()
        {
            this.instrumentName = FenveNor.Strings.SRApex.Apex;
            this.activeInSearch = IniFile.ReadBool(IniFile.APEX, IniFile.ACTIVE_IN_SEARCH, false);
            this.port.PortName = IniFile.ReadString(IniFile.APEX, IniFile.PORT, DEFAULT_PORT);
            this.port.UseUsbInterface = IniFile.ReadBool(IniFile.APEX, IniFile.USE_USB_INTERFACE, true);
            this.port.BaudRate = SerialPort.EBaudRate.BAUD_9600;
            this.port.Parity = SerialPort.EParity.PARITY_NONE;
            this.port.DataBits = SerialPort.EDataBits.DATABITS_8;
            this.port.StopBits = SerialPort.EStopBits.STOPBITS_2;
            this.port.XonXoff = false;
            this.port.DtrDsr = false;
            this.port.RtsCts = false;
            this.port.Dtr = true;
            this.port.Rts = true;
            this.port.infraRed = true;
        }

        /// <summary>
        /// Returns false when there is no port object. Otherwise it returns the result of opening
        /// the port.
        /// </summary>
        protected override bool OpenPortToInstrument()
        {
            if (this.port == null)
            {
                return false;
            }
            return this.port.Open();
        }

        /// <summary>
        /// The order matches the field positions in a downloaded block. DownloadInstrument uses
        /// those positions as number literals, so changing this order does not change the parsing.
        /// </summary>
        public enum EFields
        {
            RUN_TYPE,
            NUMBER,
            START_DATE,
            START_TIME,
            DURATION_PUMP_ON,
            DURATION,
            FLOW_RATE,
            TEMPERATURE,
            ERROR_CODE
        }

        /// <summary>
        /// A typed list of EventRecord objects built on CollectionBase.
        /// </summary>
        public class EventRecordCollection : CollectionBase
        {
            public void Add(SampleRecord.EventRecord eventRecord)
            {
                this.List.Add(eventRecord);
            }

            /// <summary>
            /// An index out of range throws IndexOutOfRangeException, not the
            /// ArgumentOutOfRangeException the base list would throw.
            /// </summary>
            public void Remove(int index)
            {
                if ((index < 0) || (index >= this.Count))
                {
                    throw new IndexOutOfRangeException();
                }
                this.List.RemoveAt(index);
            }

            public virtual SampleRecord.EventRecord this[int index]
            {
                get
                {
                    if ((index < 0) || (index >= this.Count))
                    {
                        throw new IndexOutOfRangeException();
                    }
                    return (SampleRecord.EventRecord) this.List[index];
                }
            }
        }

        /// <summary>
        /// Holds one sample: its events in download order plus summary fields. Until
        /// RecalculateSampleInfo runs, the summary fields keep their defaults.
        /// </summary>
        public class SampleRecord
        {
            public const string EXTENSION = ".csv";
            public const string HEADER = "<SampleData>";
            public const string TYPE = "Type";
            public const string START_TIME = "StartTime";
            public const string END_TIME = "EndTime";
            public const string DURATION = "Duration";
            public const string PUMP_ON_DURATION = "PumpOnDuration";
            public const string FLOW_RATE = "FlowRate";
            public const string AVERAGE_TEMPERATURE = "AverageTemperature";
            public const string ERROR = "Error";
            public const string VOLUME = "Volume";
            public bool error = false;
            public EventRecordCollection events = new EventRecordCollection();
            public EventRecord.SampleTypeClass sampleType = new EventRecord.SampleTypeClass();
            public EventRecord.ApexDateTime startTime = new EventRecord.ApexDateTime();
            public LongHourTimeSpan duration = new LongHourTimeSpan();
            public EventRecord.ApexDateTime endTime = new EventRecord.ApexDateTime();
            public LongHourTimeSpan pumpOnDuration = new LongHourTimeSpan();
            public EventRecord.FlowRateClass flowRate = new EventRecord.FlowRateClass();
            public EventRecord.TemperatureClass averageTemperature = new EventRecord.TemperatureClass();
            public VolumeClass volume = new VolumeClass();

            /// <summary>
            /// The time format uses hyphens and an underscore, so the file name contains no colons.
            /// </summary>
            public string BuildFilename(string serialNumber)
            {
                string fileName = serialNumber + "_";
                return (fileName + this.startTime.ToString("yyyy-MM-dd_HH-mm-ss"));
            }

            public int EventCount
            {
                get
                {
                    return this.events.Count;
                }
            }

            /// <summary>
            /// Takes sample type, start time and flow rate from the first event, and the end time
            /// from the last event. Durations are summed over all events. Volume and average
            /// temperature are weighted by each event's pump-on time.
            /// </summary>
            public void RecalculateSampleInfo()
            {
                long fullDurationMilliSeconds = 0;
                long pumpOnDurationMilliSeconds = 0;
                double temperatureMillisecondProductSum = 0;
                double volumeMillisecondProductSum = 0;
                foreach (EventRecord eventRecord in this.events)
                {
                    long tmpPumpOnMilliSeconds = eventRecord.pumpOnDuration.TotalMilliseconds;
                    fullDurationMilliSeconds += eventRecord.duration.TotalMilliseconds;
                    pumpOnDurationMilliSeconds += tmpPumpOnMilliSeconds;
                    // Flow per minute is divided by 60,000 ms and multiplied by the pump-on
                    // milliseconds. Example: a flow of 2.0 for 1,800,000 ms (30 minutes) adds
                    // 60.0.
                    volumeMillisecondProductSum += (eventRecord.flowRate / 60000.0) * tmpPumpOnMilliSeconds;
                    // Example: 20.0 over one hour of pumping and 26.0 over two hours gives (20 × 1
                    // + 26 × 2) / 3 = 24.0 once divided by the total below.
                    temperatureMillisecondProductSum += eventRecord.temperature * tmpPumpOnMilliSeconds;
                }
                this.sampleType = (this.events.Count > 0) ? new EventRecord.SampleTypeClass(this.events[0].sampleType)
                    : new EventRecord.SampleTypeClass();
                this.startTime = (this.events.Count > 0) ? new EventRecord.ApexDateTime(this.events[0].startTime)
                    : new EventRecord.ApexDateTime();
                this.duration = new LongHourTimeSpan(fullDurationMilliSeconds);
                // With no events, the end time is the start time plus the zero total duration, so
                // both keep DateTime.MinValue.
                this.endTime = (this.events.Count > 0) ? new EventRecord.ApexDateTime(this.events[this.events.Count - 1].endTime)
                    : new EventRecord.ApexDateTime(this.startTime.AddMilliseconds(this.duration.TotalMilliseconds));
                this.pumpOnDuration = new LongHourTimeSpan(pumpOnDurationMilliSeconds);
                this.flowRate = (this.events.Count > 0) ? new EventRecord.FlowRateClass(this.events[0].flowRate)
                    : new EventRecord.FlowRateClass();
                this.volume = new VolumeClass(volumeMillisecondProductSum);
                // With no pump-on time the average would divide by zero, so it falls back to 0.0.
                this.averageTemperature = (this.pumpOnDuration.TotalMilliseconds > 0L) ? new EventRecord.TemperatureClass(temperatureMillisecondProductSum / this.pumpOnDuration.TotalMilliseconds)
                    : new EventRecord.TemperatureClass();
            }

            /// <summary>
            /// The summary block must come before the event blocks written by the caller. Write
            /// errors are passed on to the caller.
            /// </summary>
            public void WriteInfoToFile(ref StreamWriter writer)
            {
                try
                {
                    // The summary block begins with <SampleData>, followed by name/value lines in
                    // a fixed order.
                    writer.WriteLine(HEADER);
                    Apex.WriteQuotedStrings(ref writer, TYPE, this.sampleType.ToString());
                    Apex.WriteQuotedStrings(ref writer, START_TIME, this.startTime.ToString());
                    Apex.WriteQuotedStrings(ref writer, END_TIME, this.endTime.ToString());
                    Apex.WriteQuotedStrings(ref writer, DURATION, this.duration.ToString());
                    Apex.WriteQuotedStrings(ref writer, PUMP_ON_DURATION, this.pumpOnDuration.ToString());
                    Apex.WriteQuotedStrings(ref writer, FLOW_RATE, this.flowRate.ToString());
                    Apex.WriteQuotedStrings(ref writer, VOLUME, this.volume.ToString());
                    Apex.WriteQuotedStrings(ref writer, AVERAGE_TEMPERATURE, this.averageTemperature.ToString());
                }
                catch (Exception)
                {
                    throw;
                }
            }

            /// <summary>
            /// A volume value passed through Formatting.RoundToPointZeroOne when set and written
            /// with one decimal place.
            /// </summary>
            public class VolumeClass
            {
                public const string DEFAULT_FORMAT = "0.0";
                private double volume;

                public VolumeClass()
                {
                    this.volume = 0.0;
                }

                /// <summary>
                /// Text that fails to parse, including null, gives 0.0. Parsing follows the current
                /// culture.
                /// </summary>
                public VolumeClass(string value)
                {
                    this.volume = 0.0;
                    double tmpDouble = 0.0;
                    if (double.TryParse(value, out tmpDouble))
                    {
                        this.volume = Formatting.RoundToPointZeroOne(tmpDouble);
                    }
                }
                public VolumeClass(double value)
                {
                    this.volume = Formatting.RoundToPointZeroOne(value);
                }

                public VolumeClass(VolumeClass value)
                {
                    this.volume = value.volume;
                }

                public override string ToString()
                {
                    return this.volume.ToString(DEFAULT_FORMAT);
                }

                public static implicit operator double(VolumeClass value)
                {
                    return value.volume;
                }
            }

            /// <summary>
            /// One downloaded run. RecalculateSampleInfo reads its fields, and WriteInfoToFile
            /// writes them as a numbered block.
            /// </summary>
            public class EventRecord
            {
                public const string HEADER_PREFIX = "<Event";
                public const string TYPE = "Type";
                private int runNumber;
                public SampleTypeClass sampleType = new SampleTypeClass();
                public ApexDateTime startTime = new ApexDateTime();
                public ApexDateTime endTime = new ApexDateTime();
                public FlowRateClass flowRate = new FlowRateClass();
                public TemperatureClass temperature = new TemperatureClass();
                public LongHourTimeSpan duration = new LongHourTimeSpan();
                public LongHourTimeSpan pumpOnDuration = new LongHourTimeSpan();
                private EventErrorClass eventError = new EventErrorClass();

                /// <summary>
                /// Reads two-digit fields at fixed positions: day 0–1, month 3–4, year 6–7 (plus
                /// 2000), hour 9–10, minute 12–13 and second 15–16. This matches
                /// "dd?MM?yy,HH?mm?ss" with any separator characters. Any parse or range failure
                /// returns DateTime.MinValue.
                /// </summary>
                public static DateTime ConvertToDateTime(string text)
                {
                    try
                    {
                        int day = Convert.ToInt32(text.Substring(0, 2));
                        int month = Convert.ToInt32(text.Substring(3, 2));
                        int year = Convert.ToInt32(text.Substring(6, 2)) + 2000;
                        int hour = Convert.ToInt32(text.Substring(9, 2));
                        int minute = Convert.ToInt32(text.Substring(12, 2));
                        int second = Convert.ToInt32(text.Substring(15, 2));
                        return new DateTime(year, month, day, hour, minute, second);
                    }
                    catch (Exception)
                    {
                    }
                    return DateTime.MinValue;
                }

                /// <summary>
                /// Always replaces the stored error. The return value tells whether the code was
                /// recognised.
                /// </summary>
                public bool SetError(string value)
                {
                    this.eventError = new EventErrorClass(value);
                    return this.eventError.Valid;
                }

                /// <summary>
                /// Text that is not a number leaves the previous value, 0 on a new record, and
                /// returns false.
                /// </summary>
                public bool SetRunNumber(string value)
                {
                    int tmpRunNumber;
                    if (!int.TryParse(value, out tmpRunNumber))
                    {
                        return false;
                    }
                    this.runNumber = tmpRunNumber;
                    return true;
                }

                /// <summary>
                /// Writes an &lt;EventN&gt; header with the given index, then eight name/value
                /// lines. The error line shows the long text, not the code.
                /// </summary>
                public void WriteInfoToFile(ref StreamWriter writer, int index)
                {
                    string line = HEADER_PREFIX + index.ToString() + '>';
                    writer.WriteLine(line);
                    Apex.WriteQuotedStrings(ref writer, TYPE, this.sampleType.ToString());
                    Apex.WriteQuotedStrings(ref writer, START_TIME, this.startTime.ToString());
                    Apex.WriteQuotedStrings(ref writer, END_TIME, this.endTime.ToString());
                    Apex.WriteQuotedStrings(ref writer, DURATION, this.duration.ToString());
                    Apex.WriteQuotedStrings(ref writer, PUMP_ON_DURATION, this.pumpOnDuration.ToString());
                    Apex.WriteQuotedStrings(ref writer, FLOW_RATE, this.flowRate.ToString());
                    Apex.WriteQuotedStrings(ref writer, AVERAGE_TEMPERATURE, this.temperature.ToString());
                    Apex.WriteQuotedStrings(ref writer, ERROR, this.eventError.ToString());
                }

                public int RunNumber
                {
                    get
                    {
                        return this.runNumber;
                    }
                }

                public EventErrorClass EventError
                {
                    get
                    {
                        return this.eventError;
                    }
                }

                /// <summary>
                /// Maps the codes E0–E3 to an enumeration. Valid records whether the input was
                /// recognised, because an unrecognised input also reads as NO_ERROR.
                /// </summary>
                public class EventErrorClass
                {
                    public const string NO_ERROR_STRING = "E0";
                    public const string TEMPORARY_BLOCKAGE_ERROR_STRING = "E1";
                    public const string FATAL_BLOCKAGE_ERROR_STRING = "E2";
                    public const string BATTERY_ERROR_STRING = "E3";
                    private const string NO_ERROR_STRING_LONG = "No Error";
                    private const string TEMPORARY_BLOCKAGE_ERROR_STRING_LONG = "Temporary blockage";
                    private const string FATAL_BLOCKAGE_ERROR_STRING_LONG = "Fatal blockage";
                    private const string BATTERY_ERROR_STRING_LONG = "Battery Error";
                    private bool valid;
                    private EErrorCode errorCode;

                    public EventErrorClass()
                    {
                        this.valid = false;
                        this.errorCode = EErrorCode.NO_ERROR;
                    }

                    /// <summary>
                    /// A value outside the four enumeration members leaves valid false and the code
                    /// NO_ERROR.
                    /// </summary>
                    public EventErrorClass(EErrorCode errorValue)
                    {
                        this.valid = false;
                        this.errorCode = EErrorCode.NO_ERROR;
                        try
                        {
                            switch (errorValue)
                            {
                                case EErrorCode.NO_ERROR:
                                    this.errorCode = EErrorCode.NO_ERROR;
                                    this.valid = true;
                                    break;

                                case EErrorCode.TEMPORARY_BLOCKAGE:
                                    this.errorCode = EErrorCode.TEMPORARY_BLOCKAGE;
                                    this.valid = true;
                                    break;

                                case EErrorCode.FATAL_BLOCKAGE:
                                    this.errorCode = EErrorCode.FATAL_BLOCKAGE;
                                    this.valid = true;
                                    break;

                                case EErrorCode.BATTERY_ERROR:
                                    this.errorCode = EErrorCode.BATTERY_ERROR;
                                    this.valid = true;
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    /// <summary>
                    /// Matching is exact and case-sensitive. Null or any other text gives an
                    /// invalid NO_ERROR.
                    /// </summary>
                    public EventErrorClass(string errorValue)
                    {
                        this.valid = false;
                        this.errorCode = EErrorCode.NO_ERROR;
                        try
                        {
                            if (errorValue != null)
                            {
                                if (errorValue != NO_ERROR_STRING)
                                {
                                    if (errorValue != TEMPORARY_BLOCKAGE_ERROR_STRING)
                                    {
                                        if (errorValue != FATAL_BLOCKAGE_ERROR_STRING)
                                        {
                                            if (errorValue == BATTERY_ERROR_STRING)
                                            {
                                                this.errorCode = EErrorCode.BATTERY_ERROR;
                                                this.valid = true;
                                            }
                                        }
                                        else
                                        {
                                            this.errorCode = EErrorCode.FATAL_BLOCKAGE;
                                            this.valid = true;
                                        }
                                    }
                                    else
                                    {
                                        this.errorCode = EErrorCode.TEMPORARY_BLOCKAGE;
                                        this.valid = true;
                                    }
                                }
                                else
                                {
                                    this.errorCode = EErrorCode.NO_ERROR;
                                    this.valid = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    /// <summary>
                    /// An invalid error also prints "No Error", so only Valid tells it apart from a
                    /// real E0.
                    /// </summary>
                    public override string ToString()
                    {
                        switch (this.errorCode)
                        {
                            case EErrorCode.NO_ERROR:
                                return NO_ERROR_STRING_LONG;

                            case EErrorCode.TEMPORARY_BLOCKAGE:
                                return TEMPORARY_BLOCKAGE_ERROR_STRING_LONG;

                            case EErrorCode.FATAL_BLOCKAGE:
                                return FATAL_BLOCKAGE_ERROR_STRING_LONG;

                            case EErrorCode.BATTERY_ERROR:
                                return BATTERY_ERROR_STRING_LONG;
                        }
                        return NO_ERROR_STRING_LONG;
                    }

                    public bool Valid
                    {
                        get
                        {
                            return this.valid;
                        }
                    }

                    public EErrorCode ErrorCode
                    {
                        get
                        {
                            return this.errorCode;
                        }
                    }

                    public enum EErrorCode
                    {
                        NO_ERROR,
                        TEMPORARY_BLOCKAGE,
                        FATAL_BLOCKAGE,
                        BATTERY_ERROR
                    }
                }

                /// <summary>
                /// A flow-rate value passed through Formatting.RoundToPointZeroOne when set and
                /// written with two decimal places.
                /// </summary>
                public class FlowRateClass
                {
                    public const string DEFAULT_FORMAT = "0.00";
                    private double flowRate;

                    public FlowRateClass()
                    {
                        this.flowRate = 0.0;
                    }

                    /// <summary>
                    /// Text that fails to parse, including null, gives 0.0. Parsing follows the
                    /// current culture.
                    /// </summary>
                    public FlowRateClass(string value)
                    {
                        this.flowRate = 0.0;
                        double tmpDouble = 0.0;
                        if (double.TryParse(value, out tmpDouble))
                        {
                            this.flowRate = Formatting.RoundToPointZeroOne(tmpDouble);
                        }
                    }

                    public FlowRateClass(double value)
                    {
                        this.flowRate = Formatting.RoundToPointZeroOne(value);
                    }

                    public FlowRateClass(FlowRateClass value)
                    {
                        this.flowRate = value.flowRate;
                    }

                    public override string ToString()
                    {
                        return this.flowRate.ToString(DEFAULT_FORMAT);
                    }

                    public static implicit operator double(FlowRateClass value)
                    {
                        return value.flowRate;
                    }
                }

                /// <summary>
                /// Wraps a DateTime that starts as DateTime.MinValue. It is written as "yyyy-MM-dd
                /// HH:mm:ss" unless another format is given.
                /// </summary>
                public class ApexDateTime
                {
                    public static string DEFAULT_FORMAT = "yyyy-MM-dd HH:mm:ss";
                    private DateTime dateTime = DateTime.MinValue;

                    public ApexDateTime()
                    {
                    }

                    public ApexDateTime(DateTime value)
                    {
                        this.dateTime = value;
                    }

                    /// <summary>
                    /// Unreadable text gives DateTime.MinValue through ConvertToDateTime.
                    /// </summary>
                    public ApexDateTime(string value)
                    {
                        this.dateTime = ConvertToDateTime(value);
                    }

                    /// <summary>
                    /// Copies through the implicit DateTime conversion, so a null argument throws a
                    /// NullReferenceException inside that operator.
                    /// </summary>
                    public ApexDateTime(ApexDateTime value)
                    {
                        this.dateTime = value;
                    }

                    /// <summary>
                    /// Returns a new instance and leaves this one unchanged.
                    /// </summary>
                    public ApexDateTime AddMilliseconds(long ms)
                    {
                        return new ApexDateTime(this.dateTime.AddMilliseconds(ms));
                    }

                    public override string ToString()
                    {
                        return this.dateTime.ToString(DEFAULT_FORMAT);
                    }

                    public string ToString(string format)
                    {
                        return this.dateTime.ToString(format);
                    }

                    public static implicit operator DateTime(ApexDateTime value)
                    {
                        return value.dateTime;
                    }
                }

                /// <summary>
                /// Wraps the sample-type letter from a block. The default is NORMAL.
                /// </summary>
                public class SampleTypeClass
                {
                    private ESampleType sampleType;

                    public SampleTypeClass()
                    {
                        this.sampleType = ESampleType.NORMAL;
                    }

                    public SampleTypeClass(ESampleType value)
                    {
                        this.sampleType = value;
                    }

                    public SampleTypeClass(string value)
                    {
                        this.sampleType = this.Parse(value);
                    }

                    public SampleTypeClass(SampleTypeClass value)
                    {
                        this.sampleType = value.sampleType;
                    }

                    /// <summary>
                    /// Only "N" and "T" are recognised, case-sensitively. Any other text, including
                    /// null, is read as NORMAL.
                    /// </summary>
                    private ESampleType Parse(string value)
                    {
                        if (value == "N")
                        {
                            return ESampleType.NORMAL;
                        }
                        if (value == "T")
                        {
                            return ESampleType.TWA;
                        }
                        return ESampleType.NORMAL;
                    }

                    /// <summary>
                    /// The unknown text is reachable only for a value outside the two enumeration
                    /// members.
                    /// </summary>
                    public override string ToString()
                    {
                        switch (this.sampleType)
                        {
                            case ESampleType.NORMAL:
                                return FenveNor.Strings.SRApex.SampleTypeNormal;

                            case ESampleType.TWA:
                                return FenveNor.Strings.SRApex.SampleTypeTWA;
                        }
                        return FenveNor.Strings.SRApex.SampleTypeUnknown;
                    }

                    public static implicit operator ESampleType(SampleTypeClass value)
                    {
                        return value.sampleType;
                    }

                    public enum ESampleType
                    {
                        NORMAL,
                        TWA
                    }
                }

                /// <summary>
                /// A temperature value passed through Formatting.RoundToPointZeroOne when set and
                /// written with one decimal place.
                /// </summary>
                public class TemperatureClass
                {
                    public const string DEFAULT_FORMAT = "0.0";
                    private double temperature;

                    public TemperatureClass()
                    {
                        this.temperature = 0.0;
                    }

                    /// <summary>
                    /// Text that fails to parse, including null, gives 0.0. Parsing follows the
                    /// current culture.
                    /// </summary>
                    public TemperatureClass(string value)
                    {
                        this.temperature = 0.0;
                        double tmpDouble = 0.0;
                        if (double.TryParse(value, out tmpDouble))
                        {
                            this.temperature = Formatting.RoundToPointZeroOne(tmpDouble);
                        }
                    }

                    public TemperatureClass(double value)
                    {
                        this.temperature = Formatting.RoundToPointZeroOne(value);
                    }

                    public TemperatureClass(TemperatureClass value)
                    {
                        this.temperature = value.temperature;
                    }

                    public override string ToString()
                    {
                        return this.temperature.ToString(DEFAULT_FORMAT);
                    }

                    public static implicit operator double(TemperatureClass value)
                    {
                        return value.temperature;
                    }
                }
            }
        }

        /// <summary>
        /// A typed list of SampleRecord objects. Like EventRecordCollection, it throws
        /// IndexOutOfRangeException for bad indices.
        /// </summary>
        public class SampleRecordCollection : CollectionBase
        {
            public void Add(SampleRecord sampleRecord)
            {
                this.List.Add(sampleRecord);
            }

            public void Remove(int index)
            {
                if ((index < 0) || (index >= this.Count))
                {
                    throw new IndexOutOfRangeException();
                }
                this.List.RemoveAt(index);
            }

            public virtual SampleRecord this[int index]
            {
                get
                {
                    if ((index < 0) || (index >= this.Count))
                    {
                        throw new IndexOutOfRangeException();
                    }
                    return (SampleRecord) this.List[index];
                }
            }
        }
    }
}
