#region Using directives

using System;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Collections;

using FenveNor;
using FenveNor.ConversionModel;
using FenveNor.FormattingModel;
using FenveNor.IniFileModel;
using FenveNor.ResourceModel;
using FenveNor.SerialPortModel;
using FenveNor.Strings;
using FenveNor.VersionModel;

#endregion

namespace FenveNor.InstrumentModel.Cel35xModel
{
    /// <summary>
    /// Represents the Cel 35X instrument.
    /// </summary>
    public class Cel35x : Instrument
    {
        #region Constants

        // File header for any Cel 35x output files
        private const string FILE_HEADER = "<Cel35xData>";

        // Invalid value for double variables
        public const double INVALID_VALUE = -32768.0;

        // Number of milliseconds between profile record entries
        public const int PROFILE_PERIOD_MS = 60000;

        /// <summary>
        /// The default port to use.
        /// </summary>
        public const string DEFAULT_PORT = "COM1";

        // Permitted models
        public static string[] PERMITTED_MODELS = new string[] { "35X", "350", "352" };

        // Model strings for different variants. Note that '35X' is a special code defined in the
        // Cel35x section in 'Edit/Instruments Setup/Specify'
        private const string X_MODEL_STRING = "35X";
        private const string STD_MODEL_STRING = "350";
        private const string PLUS_MODEL_STRING = "352";

        // Binary protocol strings
        public const string COMMAND_TERMINATION = ")\r";
        public const string GLSERIAL_COMMAND = "glserial\r";
        public const string GMODEL_COMMAND = "gmodel\r";
        public const string GDATA_COMMAND = "gdata(";

        // Magic numbers for cel-35X binary protocol
        public const int MAX_PACKET_SIZE = 69;
        public const byte SYNC_BYTE = 0x54;
        public const byte ACK_BYTE = 0x01;
        public const byte ACK_RESPONSE_BYTE = 0x02;
        public const byte NACK_RESPONSE_BYTE = 0x03;

        // Miscellaneous
        public const char FILE_QUOTE_CHAR = '\"';
        public const char FILE_SEPERATOR_CHAR = ',';
        public const char HEADER_END_CHAR = '>';
        public const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";
        public const string FILE_VERSION = "Version";
        public const string YES = "Yes";
        public const string NO = "No";

        #endregion

        #region Variables

        // Serial/IR port associated with this meter
        protected SerialPort port = new SerialPort();

        // Set of valid sample records for this instrument
        protected SampleRecordCollection sampleRecords = new SampleRecordCollection();

        // Fixed crc table
        static private short[] crcTable =
            {0, 4129, 8258, 12387, 16516, 20645, 24774, 28903,
-32504, -28375, -24246, -20117, -15988, -11859, -7730, -3601,
4657, 528, 12915, 8786, 21173, 17044, 29431, 25302,
-27847, -31976, -19589, -23718, -11331, -15460, -3073, -7202,
9314, 13379, 1056, 5121, 25830, 29895, 17572, 21637,
-23190, -19125, -31448, -27383, -6674, -2609, -14932, -10867,
13907, 9842, 5649, 1584, 30423, 26358, 22165, 18100,
-18597, -22662, -26855, -30920, -2081, -6146, -10339, -14404,
18628, 22757, 26758, 30887, 2112, 6241, 10242, 14371,
-13876, -9747, -5746, -1617, -30392, -26263, -22262, -18133,
23285, 19156, 31415, 27286, 6769, 2640, 14899, 10770,
-9219, -13348, -1089, -5218, -25735, -29864, -17605, -21734,
27814, 31879, 19684, 23749, 11298, 15363, 3168, 7233,
-4690, -625, -12820, -8755, -21206, -17141, -29336, -25271,
32407, 28342, 24277, 20212, 15891, 11826, 7761, 3696,
-97, -4162, -8227, -12292, -16613, -20678, -24743, -28808,
-28280, -32343, -20022, -24085, -12020, -16083, -3762, -7825,
4224, 161, 12482, 8419, 20484, 16421, 28742, 24679,
-31815, -27752, -23557, -19494, -15555, -11492, -7297, -3234,
689, 4752, 8947, 13010, 16949, 21012, 25207, 29270,
-18966, -23093, -27224, -31351, -2706, -6833, -10964, -15091,
13538, 9411, 5280, 1153, 29798, 25671, 21540, 17413,
-22565, -18438, -30823, -26696, -6305, -2178, -14563, -10436,
9939, 14066, 1681, 5808, 26199, 30326, 17941, 22068,
-9908, -13971, -1778, -5841, -26168, -30231, -18038, -22101,
22596, 18533, 30726, 26663, 6336, 2273, 14466, 10403,
-13443, -9380, -5313, -1250, -29703, -25640, -21573, -17510,
19061, 23124, 27191, 31254, 2801, 6864, 10931, 14994,
-722, -4849, -8852, -12979, -16982, -21109, -25112, -29239,
31782, 27655, 23652, 19525, 15522, 11395, 7392, 3265,
-4321, -194, -12451, -8324, -20581, -16454, -28711, -24584,
28183, 32310, 20053, 24180, 11923, 16050, 3793, 7920};

        #endregion

        #region Constructor/destructor

        public Cel35x()
            :
            base()
        {
            instrumentName = SRCel35x.Cel35x;

            // Get stored data from IniFile
            activeInSearch = IniFile.ReadBool(IniFile.CEL_35X, IniFile.ACTIVE_IN_SEARCH, false);
            port.UseUsbInterface = IniFile.ReadBool(IniFile.CEL_35X, IniFile.USE_USB_INTERFACE, true);
            port.PortName = IniFile.ReadString(IniFile.CEL_35X, IniFile.PORT, DEFAULT_PORT);

            // Populate the serial port with data
            port.BaudRate = SerialPort.EBaudRate.BAUD_9600;
            port.Parity = SerialPort.EParity.PARITY_NONE;
            port.DataBits = SerialPort.EDataBits.DATABITS_8;
            port.StopBits = SerialPort.EStopBits.STOPBITS_2;
            port.XonXoff = false;
            port.DtrDsr = false;
            port.RtsCts = false;
            port.Dtr = true;
            port.Rts = true;
            port.infraRed = true;
        }

        #endregion

        #region Protected methods

        protected override bool OpenPortToInstrument()
        {
            if (port == null)
            {
                return false;
            }

            return port.Open();
        }


        protected override void ClosePortToInstrument()
        {
            if (port != null)
            {
                port.Close();
            }
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Get the icon for this instrument.
        /// </summary>
        protected override Icon InstrumentIcon
        {
            get
            {
                return Resource.GetIcon("Icons.Cel35x.ico");
            }
        }

        #endregion

        #region Public static methods

        /// <summary>
        /// Search the configured port to see if this instrument exists.
        /// </summary>
        /// <returns>
        /// EDetection.PORT_BUSY: If instrument search could not occur because port was busy.
        /// EDetection.FOUND_SAME: If instrument found was same as one found on last search.
        /// EDetection.FOUND_DIFFERENT: If instrument found was different than one found on last
        /// search.
        /// EDetection.FOUND_NO: If no instruments were found.
        /// </returns>
        protected override EDetection SearchForInstrument()
        {
            EDetection myDetection = EDetection.FOUND_NO;

            // Has the port been opened successfully?
            if (port.Open())
            {

                // Read the serial number
                string sn = ReadSerialNumber();

                // Was the serial number returned?
                if (sn != null)
                {
                    // Has this serial number not been seen before i.e. has the instrument been replaced?
                    if (sn != lastFoundSerialNumber)
                    {
                        string model = ReadModel();

                        // Is this a permitted model number?
                        if (IsPermittedModel(model))
                        {
                            // These are not the same instrument.
                            lastFoundSerialNumber = sn;
                            myDetection = EDetection.FOUND_DIFFERENT;
                        }
                    }
                    else
                    {
                        // These are the same instrument.
                        myDetection = EDetection.FOUND_SAME;
                    }
                }
                else
                {
                    // No instrument was found.
                    ScrapLastDetection();
                    myDetection = EDetection.FOUND_NO;
                }

                port.Close();
            }
            else
            {
                myDetection = EDetection.PORT_BUSY;
            }

            return myDetection;
        }


        protected override string ReadModel()
        {
            String model = null;

            // Get the header for the instrument
            CEL350HeaderRecord myHeaderRecord = GetInstrumentHeader();

            if (myHeaderRecord == null)
            {
                return null;
            }

            // Take the variant code, get the appropriate model string, set the title string
            switch (myHeaderRecord.variant)
            {
                case CEL350HeaderRecord.EVariant.X_MODEL:
                    {
                        model = X_MODEL_STRING;
                        break;
                    }
                case CEL350HeaderRecord.EVariant.STANDARD:
                    {
                        model = STD_MODEL_STRING;
                        break;
                    }
                case CEL350HeaderRecord.EVariant.PLUS:
                    {
                        model = PLUS_MODEL_STRING;
                        break;
                    }
            }

            return model;
        }

        protected override bool IsPermittedModel(string model)
        {
            foreach (string permittedModel in PERMITTED_MODELS)
            {
                if (String.Compare(model, permittedModel, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Copies run data from the Cel 35X
        /// </summary>
        /// <returns>
        /// EDownloadResult.OK: Success.
        /// EDownloadResult.INSTRUMENT_CHANGED: Somebody changed instruments during the download 
        /// procedure.
        /// EDownloadResult.BAD_COMMUNICATIONS: Someone unplugged the instrument so that no data 
        /// could be retreived.
        /// EDownloadResult.INSTRUMENT_EMPTY: No Runs could be downloaded i.e. empty instrument.
        /// EDownloadResult.DOWNLOAD_INCOMPLETE: Not all runs could be converted.
        /// EDownloadResult.PORT_UNAVAILABLE: The port could not be opened.
        /// </returns>
        protected override EDownloadResult DownloadInstrument()
        {
            bool ok = true;

            byte[] runData = null;
            byte[] pkData = null;

            // Has the port been opened successfully?
            if (port.Open())
            {
                // Read the serial number
                string startSN = ReadSerialNumber();
                lastStartSerialNumber = startSN;

                // Check the port actually works
                CEL350HeaderRecord myHeader = GetInstrumentHeader();

                if (myHeader != null)
                {
                    //============================================================================================
                    // Download the data
                    //============================================================================================

                    if (myHeader.runsSaved > 0)
                    {
                        // Calculate the power of the last block number.
                        int lastBlock = ((myHeader.totalUserMemory - myHeader.freeUserMemory) / 2 + 63) / 64;
                        // lastBlock halves the used bytes into 2-byte words and divides by 64
                        // words per block, rounding up. Example: total 65536 and free 60000 give
                        // 5536 used bytes, 2768 words, (2768 + 63) / 64 = 44 blocks, so runData is
                        // 44 * 128 = 5632 bytes. A partly used last block is read whole, which is
                        // why runData is padded.
                        int block;

                        // Prepare a request block number buffer in advance
                        // Last byte first
                        byte[] requestBuffer = new byte[2];

                        // Preset the size of the storage buffer ready for zero padding
                        runData = new byte[lastBlock * 128];

                        // Initialisation of the progress bar.
                        MainForm.Instance.UpdateStatus(this.FullTitle, null, null, 0, lastBlock, 0, MainForm.EProgressShow.SHOW);

                        //
                        // Step 1: Read in all the run data
                        // 

                        for (block = 0; block < lastBlock; block++)
                        {
                            // Let the user know what we are doing every 5 blocks only - Slows it down otherwise
                            if (block % 5 == 0)
                            {
                                // The display is refreshed only on every fifth block (0, 5, 10,
                                // ...). The final "block N of N" update is made once all blocks
                                // are in.
                                MainForm.Instance.UpdateStatus(null, SRGeneral.DownloadBlockXOfY(block + 1, lastBlock), null, -1, -1, block, MainForm.EProgressShow.UNCHANGED);
                            }

                            // Setup request block as little-endian pattern.
                            requestBuffer[0] = (byte)(block & 0xff);
                            // The block number is sent as two little-endian bytes, so block
                            // numbers wrap above 65535. The instrument must accept this byte order
                            // in the command data area.
                            requestBuffer[1] = (byte)((block >> 8) & 0xff);

                            // Create a Down Load Run command and make the packet.
                            byte[] myCommand = MakeCommandBlock(ECommsCommand.DOWNLOAD_RUN, requestBuffer);

                            // A Buffer
                            byte[] myBlock = null;

                            // Try this instrument command a maximum of 10 times.
                            ok = false;
                            for (int attempt = 0; attempt < 10; attempt++)
                            {
                                // Explicitly try to send
                                if (port.WriteBinary(myCommand))
                                {
                                    // Catch the response
                                    myBlock = ReadBinary((int)ECommsSize.REPLY_BLOCK_LONG, (int)ECommsTimeOut.REPLY_RX);

                                    // Check the response is OK.
                                    ReceiveError myError = CheckReplyBlock(myBlock);

                                    // NONE means the reply had the right length, both sync bytes,
                                    // a matching checksum and a zero error byte. Any other result
                                    // retries the same command, for at most 10 sends in all.
                                    if (myError == ReceiveError.NONE)
                                    {
                                        // All is well.
                                        ok = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    // A failed write ends the retry loop at once and stops the
                                    // whole run download through the check below.
                                    ok = false;
                                    break;
                                }
                            } // for attempt ...

                            // Is the instrument behaving? If not then get out of here
                            if (!ok)
                            {
                                break;
                            }

                            // At this point all is well but remember that the buffer has padding
                            int blockSize = 128;
                            // A long reply is 134 bytes: 4 framing bytes, 128 payload bytes, then
                            // 2 checksum bytes. Only the payload is copied, at block * 128 in
                            // runData.
                            Array.Copy(myBlock, (int)ECommsOffset.REPLY_DATA, runData, block * blockSize, blockSize);
                        } // for block ... 

                        //
                        // Step 2: Read in all the peak data
                        // 

                        // Calculate the power of the last block number.
                        int lastBlockPk = (myHeader.runsSaved + 15) / 16;
                        // Each peak-count record is 8 bytes, so one 128-byte block holds 16 runs.
                        // Example: 17 saved runs need (17 + 15) / 16 = 2 blocks.
                        int blockPk;

                        // Prepare a request block number buffer in advance
                        // Last byte first
                        requestBuffer = new byte[2];

                        // Preset the size of the storage buffer ready for zero padding
                        pkData = new byte[lastBlockPk * 128];
                        // pkDownloadOK starts false, so it is true after the loop only if every
                        // peak block arrived with a clean reply.
                        bool pkDownloadOK = false;

                        for (blockPk = 0; blockPk < lastBlockPk; blockPk++)
                        {
                            // Setup request block as little-endian pattern.
                            requestBuffer[0] = (byte)(blockPk & 0xff);
                            requestBuffer[1] = (byte)((blockPk >> 8) & 0xff);

                            // Create a Down Load Peak Counts command and make the packet.
                            byte[] myCommandPk = MakeCommandBlock(ECommsCommand.DOWNLOAD_PEAK_COUNTS, requestBuffer);

                            // A Buffer
                            byte[] myBlockPk = null;

                            // Try this instrument command a maximum of 10 times.
                            pkDownloadOK = false;
                            for (int attempt = 0; attempt < 10; attempt++)
                            {
                                // Explicitly try to send
                                if (port.WriteBinary(myCommandPk))
                                {
                                    // Catch the response
                                    myBlockPk = ReadBinary((int)ECommsSize.REPLY_BLOCK_LONG, (int)ECommsTimeOut.REPLY_RX);

                                    // Check the response is OK.
                                    ReceiveError myError = CheckReplyBlock(myBlockPk);

                                    // An ERROR_BYTE reply to the very first send of the first peak
                                    // block means the instrument does not support peak counts.
                                    // That case stops the peak download without retrying, and the
                                    // runs are still kept.
                                    if (myError == ReceiveError.NONE)
                                    {
                                        // All is well.
                                        pkDownloadOK = true;
                                        break;
                                    }

                                    // Trap a special case where the instrument does not support peak counts.
                                    if (blockPk == 0 & attempt == 0 && myError == ReceiveError.ERROR_BYTE)
                                    {
                                        // Do not treat this as an error condition. Simply do not return peak count data.
                                        pkDownloadOK = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    pkDownloadOK = false;
                                    break;
                                }
                            } // for attempt ...

                            // Is the instrument behaving? If not then get out of here
                            if (!pkDownloadOK)
                            {
                                break;
                            }

                            // At this point all is well but remember that the buffer has padding
                            int blockSize = 128;
                            // Peak payloads are packed back to back in pkData. Run n's record
                            // therefore starts at n * 8, which is the offset ConvertDataToRuns
                            // reads.
                            Array.Copy(myBlockPk, (int)ECommsOffset.REPLY_DATA, pkData, blockPk * blockSize, blockSize);
                        } // for blockPk ... 

                        // If there was a problem with peak count data do not use it. NOTE: This is not a problem and 
                        // does not result in the file being discarded.
                        if (!pkDownloadOK)
                        {
                            // Abandon all peak count data
                            pkData = null;
                        }

                        // This leaves the progress bar full once both run and peak data are in,
                        // whether or not peak counts were kept.
                        MainForm.Instance.UpdateStatus(null, SRGeneral.DownloadBlockXOfY(lastBlock, lastBlock), null, -1, -1, lastBlock, MainForm.EProgressShow.UNCHANGED);
                    }
                }
                else
                {
                    port.Close();
                    return EDownloadResult.BAD_COMMUNICATIONS;
                }

                // Read the serial number
                string endSN = ReadSerialNumber();
                lastEndSerialNumber = endSN;

                port.Close();

                //============================================================================================
                // Process the data
                //============================================================================================

                // Is there a problem with any received data
                if (runData == null)
                {
                    // Nothing and so return result of no runs.
                    return EDownloadResult.INSTRUMENT_EMPTY;
                }

                // Did somebody change instruments midway
                if (startSN != endSN)
                {
                    // Returns before any conversion or file writing if the serial number read
                    // after the download differs from the one read before it.
                    return EDownloadResult.INSTRUMENT_CHANGED;
                }

                // Convert the data into SampleRecord class format
                ok = this.ConvertDataToRuns(ref runData, ref pkData, ref myHeader);

                // Was the conversion good?
                if (ok)
                {
                    // Write out the run data to the cover drive. A run that cannot be written
                    // fails the download.
                    try
                    {
                        this.WriteInfoToDrive();
                    }
                    catch (Exception)
                    {
                        return EDownloadResult.UNRESOLVED_ERROR;
                    }
                }

                lastDownloadRunCount = myHeader.runsSaved;
                lastDownloadRecoveredCount = sampleRecords.Count;

                // Was any run data converted successfully?
                if (sampleRecords.Count == 0)
                {
                    // Reached whether or not the conversion reported success, because runs decoded
                    // before a failure are still written out.
                    return EDownloadResult.INSTRUMENT_EMPTY;
                }

                // A count below runsSaved means some runs failed to decode. The files for the good
                // runs have already been written at this point.
                if (sampleRecords.Count != myHeader.runsSaved)
                {
                    return EDownloadResult.DOWNLOAD_INCOMPLETE;
                }
            }
            else
            {
                // The port could not be opened.
                return EDownloadResult.PORT_UNAVAILABLE;
            }

            // All is well. Length checked above
            return EDownloadResult.OK;
        }


        private bool ConvertDataToRuns(ref byte[] data, ref byte[] allCountData, ref CEL350HeaderRecord headerRecord)
        {
            // A cumulative record is 368 bytes. It contains the Q3 histogram at offset 120 and the
            // Q5 histogram at offset 236, each 116 bytes long.
            const int CUMULATIVE_LENGTH = 368;
            const int HISTOGRAM_LENGTH = 116;
            const int PROFILE_LENGTH = 6;

            bool success = true;

            SampleRecord sampleRecord = null;

            // Clean up before we start
            sampleRecords.Clear();

            // Problem with the data
            if (data == null)
            {
                return false;
            }

            // Length checking - remember that the buffer is padded!
            if (data.Length < CUMULATIVE_LENGTH)
            {
                return false;
            }

            // index walks through runData one run at a time. Each run takes 368 bytes plus 6 bytes
            // per profile record.
            int index = 0;
            int run = 0;
            // runsSaved caps the loop, so the zero padding after the last run is never decoded as
            // a run.
            int runsProcessed = headerRecord.runsSaved;

            // Buffers
            byte[] cumulativeBlock = new byte[CUMULATIVE_LENGTH];
            byte[] histogramBlock = new byte[HISTOGRAM_LENGTH];
            byte[] tempProfileBlock = new byte[PROFILE_LENGTH];
            byte[] tempPeakCountBlock = new byte[(int)ECountSize.N08_COUNT_RECORD];

            // Iterate over all run data. Note that the buffer had been zero padded.
            MainForm.Instance.UpdateStatus(null, SRGeneral.ProcessRunXOfY(run + 1, runsProcessed), null, 0, 1, 0, MainForm.EProgressShow.UNCHANGED);

            // The loop ends on the first of three conditions: the end of the buffer, runsSaved
            // runs decoded, or a failure flagged on the previous pass.
            while (index < data.Length)
            {
                // Trap a bad run appearing - should not get more data.
                if (run >= runsProcessed)
                {
                    break;
                }

                MainForm.Instance.UpdateStatus(null, SRGeneral.ProcessRunXOfY(run + 1, runsProcessed));

                // success is checked at the top of the next pass. A failed cumulative record or
                // profile record still lets the current run finish its pass, and only then stops
                // further runs.
                if (!success)
                {
                    // Problem encountered with conversion process. Should not happen HOWEVER
                    // we do not want to throw away any data already received
                    break;
                }

                // Process cumulative data
                Array.Copy(data, index, cumulativeBlock, 0, CUMULATIVE_LENGTH);
                // Run numbers are 1-based here, while the peak-count offset below uses the 0-based
                // run.
                CEL350CumulativeRecord tempCumulative = new CEL350CumulativeRecord(cumulativeBlock, ref headerRecord,
                    run + 1);

                // OK to proceed?
                if (tempCumulative.valid)
                {
                    // Only a run whose cumulative record passed its checks gets a SampleRecord. A
                    // missing histogram or peak record does not drop the run.
                    sampleRecord = new SampleRecord();

                    // Point the current sample record header to the instrument's header
                    sampleRecord.header = headerRecord;

                    // Point the current sample record cumulative to the current cumulative
                    sampleRecord.cumulative = tempCumulative;

                    // Add count info 
                    if (allCountData != null)
                    {
                        // Takes this run's 8-byte slot from the peak data. Run 3 (0-based) reads
                        // bytes 24 to 31.
                        Array.Copy(allCountData, run * (int)ECountSize.N08_COUNT_RECORD, tempPeakCountBlock, 0, (int)ECountSize.N08_COUNT_RECORD);
                        CEL35XCountRecord tempCountRecord = new CEL35XCountRecord(tempPeakCountBlock);

                        if (tempCountRecord.valid)
                        {
                            sampleRecord.countRecord = tempCountRecord;
                        }
                    }

                    // Process histogram Q3 data
                    Array.Copy(data, index + (int)ECumulativeOffset.HISTOGRAM_Q3, histogramBlock, 0, HISTOGRAM_LENGTH);
                    // The histograms are read at offsets inside the 368-byte cumulative record, so
                    // index still points at the record's start at this step.
                    CEL350HistogramRecord tempHistogram = new CEL350HistogramRecord(EExchangeRate.Q3, histogramBlock,
                        ref tempCumulative);

                    if (tempHistogram.valid)
                    {
                        sampleRecord.histogramQ3 = tempHistogram;
                    }

                    // Process histogram Q5 data
                    Array.Copy(data, index + (int)ECumulativeOffset.HISTOGRAM_Q5, histogramBlock, 0, HISTOGRAM_LENGTH);
                    tempHistogram = new CEL350HistogramRecord(EExchangeRate.Q5, histogramBlock, ref tempCumulative);

                    if (tempHistogram.valid)
                    {
                        sampleRecord.histogramQ5 = tempHistogram;
                    }

                    // Point counter to next location to retreive data
                    index += CUMULATIVE_LENGTH;

                    // Add profile data
                    int profileRecordCount = tempCumulative.profileRecordCount;
                    // profileRecordCount comes from the first word of the cumulative record. The
                    // profile entries follow straight after the 368-byte record.
                    int profileRecord;

                    MainForm.Instance.UpdateStatus(0, profileRecordCount, 0);

                    CEL350ProfileRecordCollection profileRecords = null;
                    if (profileRecordCount > 0)
                    {
                        profileRecords = new CEL350ProfileRecordCollection();
                    }

                    // Each profile entry is 6 bytes read from index, which advances after every
                    // entry, whether the entry decoded or not.
                    for (profileRecord = 0; profileRecord < profileRecordCount; profileRecord++)
                    {
                        if ((profileRecord % 10) == 0)
                        {
                            // Update the status display
                            MainForm.Instance.UpdateStatus(profileRecord);
                        }

                        // Process profile data
                        Array.Copy(data, index, tempProfileBlock, 0, PROFILE_LENGTH);

                        // profileRecord is the 0-based entry index. It fixes the entry's timestamp
                        // as a whole number of minutes after the run start.
                        CEL350ProfileRecord tempProfile = new CEL350ProfileRecord(
                            tempProfileBlock,
                            ref tempCumulative,
                            profileRecord);

                        if (tempProfile.valid)
                        {
                            profileRecords.Add(tempProfile);
                        }
                        else
                        {
                            // Problem encountered with conversion process. Should not happen 
                            // HOWEVER we do not want to throw away any data already received
                            success = false;
                        }

                        // Advancing even for an invalid entry keeps index aligned with the 6-byte
                        // grid of the run.
                        index += PROFILE_LENGTH;
                    } // for profileRecord ...

                    // Set the profile collection for the current sample record.
                    sampleRecord.profile = profileRecords;

                    // Valid run saved run for file output.
                    sampleRecords.Add(sampleRecord);
                }
                else
                {
                    // Problem encountered with conversion process. Should not happen HOWEVER
                    // we do not want to throw away any data already received
                    success = false;
                }

                // If the cumulative record was invalid, index was not advanced. The loop still
                // ends on the next pass because success is now false.
                run++;
            } // while ...

            return success;
        }


        /// <summary>
        /// Gets the header of an instrument.
        /// </summary>
        /// <returns>Header record.</returns>
        private CEL350HeaderRecord GetInstrumentHeader()
        {
            CEL350HeaderRecord myInstrumentHeader = null;

            if (!port.Open())
            {
                return myInstrumentHeader;
            }

            // Construct a DOWNLOAD_HEADER command
            byte[] myCommand = MakeCommandBlock(ECommsCommand.DOWNLOAD_HEADER, null);

            // Standard write
            port.WriteBinary(myCommand);

            // Get binary response - we expect 128 plus 6 bytes pad
            byte[] data = ReadBinary((int)ECommsSize.REPLY_BLOCK_LONG, (int)ECommsTimeOut.REPLY_RX);

            // The header reply must be a long 134-byte block. A short 22-byte reply leaves the
            // header null.
            if (data != null && data.Length == (int)ECommsSize.REPLY_BLOCK_LONG)
            {
                // Check the response is OK.
                ReceiveError myError = CheckReplyBlock(data);

                if (myError == ReceiveError.NONE)
                {
                    // The header payload is the 128 bytes that follow the 4-byte reply prefix.
                    byte[] headerData = new byte[(int)ECommsSize.HEADER_BLOCK];

                    // Relocate the data ready for conversion
                    Array.Copy(data, (int)ECommsOffset.REPLY_DATA, headerData, 0, (int)ECommsSize.HEADER_BLOCK);
                    myInstrumentHeader = new CEL350HeaderRecord(headerData);

                    if (!myInstrumentHeader.isValid)
                    {
                        myInstrumentHeader = null;
                    }
                }
            }

            // Housekeeping
            port.Close();

            return myInstrumentHeader;
        }


        /// <summary>
        /// Make a command block as an array of bytes
        /// </summary>
        /// <param name="command">The command to send to the Cel-35x.</param>
        /// <param name="data">The data that applies to the command.</param>
        /// <returns>The consructed command block.</returns>
        private byte[] MakeCommandBlock(ECommsCommand command, byte[] data)
        {
            // A command block is always 22 bytes: 2 sync bytes, a size code, a command byte, 16
            // data bytes at offset 4, and a 2-byte checksum at offsets 20 and 21.
            byte[] commandBlock = new byte[(int)ECommsSize.COMMAND_BLOCK];

            // Clear up the buffer as we must use zero for 'pad' bytes.
            Array.Clear(commandBlock, 0, commandBlock.Length);

            // First byte in sync string.
            commandBlock[(int)ECommsOffset.COMMAND_SYNC_1] = (byte)ECommsChar.COMMAND_SYNC_1;

            // The second byte in sync string.
            commandBlock[(int)ECommsOffset.COMMAND_SYNC_2] = (byte)ECommsChar.COMMAND_SYNC_2;

            // Fixed size code for the command block
            commandBlock[(int)ECommsOffset.COMMAND_SIZE] = 11;

            // Now store the command
            commandBlock[(int)ECommsOffset.COMMAND_COMMAND] = (byte)command;

            // Add the data portion (if data applicable).
            if (data != null)
            {
                // data must be 16 bytes or fewer, or it would overwrite the checksum area and run
                // past the block.
                Array.Copy(data, 0, commandBlock, (int)ECommsOffset.COMMAND_DATA, data.Length);
            }

            // Now calculate the CRC
            uint crcValue = CalcCheckSum(commandBlock, (int)ECommsOffset.COMMAND_CS_1);
            // The checksum covers bytes 0 to 19 and is stored low byte first.
            commandBlock[(int)ECommsOffset.COMMAND_CS_1] = (byte)(crcValue & 0xff);
            commandBlock[(int)ECommsOffset.COMMAND_CS_2] = (byte)(crcValue >> 8);

            return commandBlock;
        }

        public byte[] ReadBinary(int blockSize, int timeoutMS)
        {
            // Standard read
            byte[] readData = port.ReadBinary(blockSize, timeoutMS);

            // The USB/Serial adapter sometimes returns a mangled response, so if we get what
            // appears to be an error, try again.
            if (readData == null && port.BytesUsedRQ == (int)ECommsSize.COMMAND_BLOCK)
            {
                // When the first read returns null but exactly 22 bytes (a short reply's length)
                // are queued, a second read of 22 bytes is tried. A caller asking for 134 bytes
                // can therefore get a 22-byte block, which CheckReplyBlock treats as a short
                // reply.
                readData = port.ReadBinary((int)ECommsSize.COMMAND_BLOCK, timeoutMS);
            }

            return readData;
        }

        /// <summary>
        /// Generate a 16-bit checksum for a set of bytes.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="size">The size (excluding the last two checksum bytes).</param>
        /// <returns></returns>
        static public ushort CalcCheckSum(byte[] data, int size)
        {
            // Initialise the calculated value;
            ushort cs = 0;

            // Security
            if (size > data.Length || size < 1)
            {
                return cs;
            }

            // Calculate the sum.
            int cnt = 0;

            // size must be even, because each pass reads two bytes as a little-endian 16-bit word.
            while (cnt < size)
            {
                // Example: the bytes 01 02 03 04 with size 4 sum to 0x0201 + 0x0403 = 0x0604. The
                // result is 0x10000 - 0x0604 = 0xF9FC.
                ushort work = data[cnt++];
                work += (ushort)(data[cnt++] << 8);
                // The ushort sum wraps modulo 65536, so overflow is harmless.
                cs += work;
            }

            // Transform the checksum back into the cel-35x's form
            cs = (ushort)(0x10000 - cs);

            // The result is the two's complement of the word sum. A zero sum gives 0x10000, which
            // truncates to 0.
            return cs;
        }


        /// <summary>
        /// This will check that the data is valid i.e. no transmission errors and that all data is present.
        /// </summary>
        public ReceiveError CheckReplyBlock(byte[] data)
        {
            if (data == null)
            {
                return ReceiveError.NULL_BLOCK;
            }

            // Only the two frame sizes are accepted, 22 (short) and 134 (long).
            if (data.Length != (int)ECommsSize.REPLY_BLOCK_SHORT && data.Length != (int)ECommsSize.REPLY_BLOCK_LONG)
            {
                return ReceiveError.BLOCK_LENGTH;
            }

            // Check the sync bytes
            if (data[(int)ECommsOffset.REPLY_SYNC_1] != (int)ECommsID.REPLY_ID_1)
            {
                return ReceiveError.FIRST_SYNC;
            }

            if (data[(int)ECommsOffset.REPLY_SYNC_2] != (int)ECommsID.REPLY_ID_2)
            {
                return ReceiveError.SECOND_SYNC;
            }

            // CRC data
            ushort cs_c = CalcCheckSum(data, data.Length - 2);

            ushort cs_r;
            // The checksum is the last two bytes of either frame, low byte first, and covers
            // everything before them.
            if (data.Length == (int)ECommsSize.REPLY_BLOCK_SHORT)
            {
                cs_r = (ushort)(data[(int)ECommsOffset.REPLY_SHORT_CS_1] + data[(int)ECommsOffset.REPLY_SHORT_CS_2] * 256);
            }
            else
            {
                cs_r = (ushort)(data[(int)ECommsOffset.REPLY_LONG_CS_1] + data[(int)ECommsOffset.REPLY_LONG_CS_2] * 256);
            }

            if (cs_r != cs_c)
            {
                return ReceiveError.CHECKSUM;
            }

            // Check the error byte reported by the Cel-35x
            if (data[(int)ECommsOffset.COMMAND_COMMAND] != 0)
            {
                // In a reply, byte 3 carries the instrument's error code, and any non-zero value
                // is reported as ERROR_BYTE. The download code depends on this to detect missing
                // peak-count support.
                return ReceiveError.ERROR_BYTE;
            }

            return ReceiveError.NONE;
        }


        /// <summary>
        /// Convert a 6 byte array into a .NET date-time structure.
        /// </summary>
        /// <param name="data">The byte data.</param>
        public static DateTime ByteToDateTime(byte[] data)
        {
            if (data == null)
            {
                return DateTime.MinValue;
            }

            if (data.Length != (int)ECommsSize.DATE_TIME)
            {
                return DateTime.MinValue;
            }

            // Initialise
            DateTime dateTime = DateTime.MinValue;

            // Year, month, day, hour, minute, second
            int year = Conversion.BcdToInt(data[0]) + 2000;
            // Each field is one BCD byte, and the year is stored as two digits counted from 2000.
            // Example: 0x24 0x03 0x15 reads as year 2024, month 3, day 15.
            int month = Conversion.BcdToInt(data[1]);
            int day = Conversion.BcdToInt(data[2]);
            int hour = Conversion.BcdToInt(data[3]);
            int minute = Conversion.BcdToInt(data[4]);
            int second = Conversion.BcdToInt(data[5]);

            // Its worth doing some checking to guard against 'bad' dates
            try
            {
                // Impossible values, such as month 0 or day 31 in April, throw here and come back
                // as DateTime.MinValue. Callers use MinValue as the "no date" marker.
                dateTime = new DateTime(year, month, day, hour, minute, second);
            }
            catch (Exception)
            {
                dateTime = DateTime.MinValue;
            }

            return dateTime;
        }


        /// <summary>
        /// Convert a 4 byte array into a double precision floating point number.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static double ByteFloatToDouble(byte[] data)
        {
            if (data == null)
            {
                return Double.MinValue;
            }

            if (data.Length != (int)ECumulativeSize.FLOAT)
            {
                return Double.MinValue;
            }

            double doubleValue;
            // Returns Double.MinValue for a null buffer or any length other than 4.
            int length = data.Length;

            // Look to see if all is zero - Do not want denormals left about
            byte work = 0;
            int cnt;

            for (cnt = 0; cnt < length; cnt++)
            {
                work |= data[cnt];
            }

            // All zero - Special case in 35x firmware
            if (work == 0)
            {
                // An all-zero value is returned as exactly 0, rather than the 2^-127 the general
                // formula would give.
                return 0;
            }

            // Get the mantissa
            int mantissa = data[0] | (data[1] << 8) | ((data[2] & 127) << 16);

            // Get the exponent
            int exponent = ((data[2] & 128) >> 7) | ((data[3] & 127) << 1);

            // Get the sign bit
            int signBit = (data[3] & 128) == 128 ? -1 : 1;

            // Point to the first mantissa bit
            double totalMantissa = 0.5;
            // The layout is little-endian: 23 mantissa bits, 8 exponent bits biased by 127, then
            // the sign in the top bit of byte 3. A leading 1 is always added to the mantissa.
            // Example: 00 00 80 3F gives exponent 127 and mantissa 0, which is 1.0.
            double totalValue = 1.0;

            // Calculate the mantissa value
            for (int cntBit = 0; cntBit < 23; cntBit++)
            {
                // Bit 22 is tested, and the mantissa is shifted left each pass, so bits are
                // weighted 0.5, 0.25, 0.125 and so on.
                if ((mantissa & 0x400000) == 0x400000)
                {
                    totalValue += totalMantissa;
                }

                totalMantissa /= 2;
                mantissa <<= 1;
            }

            // Calculate the result
            try
            {
                // With the exponent between 0 and 255, the scale factor runs from 2^-127 to 2^128.
                doubleValue = (signBit * Math.Pow(2.0, exponent - 127)) * totalValue;
            }
            catch
            {
                // Remember that NaN's and denormals can do no arithmetic!
                doubleValue = Double.MinValue;
            }

            return doubleValue;
        }


        /// <summary>
        /// Convert a 4 byte array into a .NET date-time structure. However remember that only DD HH:MM:SS is stored 
        /// and so the year and month parts need to be added!
        /// byte(0) = day
        /// byte(1) = hours
        /// byte(2) = minutes
        /// byte(3) = seconds
        /// </summary>
        /// <param name="data">The byte data</param>
        /// <param name="year">The year to append</param>
        /// <param name="month">The month to append</param>
        /// <param name="matchDay">If the BCD day is less than this value then add a month to make it after the 
        /// current day</param>
        public static DateTime ShortByteToDateTime(byte[] data, int year, int month, int matchDay)
        {
            if (data == null)
            {
                return DateTime.MinValue;
            }

            if (data.Length != (int)ECumulativeSize.SHORT_DATE)
            {
                return DateTime.MinValue;
            }

            // Day, hours, minutes, seconds
            int day = Conversion.BcdToInt(data[0]);
            int hours = Conversion.BcdToInt(data[1]);
            int minutes = Conversion.BcdToInt(data[2]);
            int seconds = Conversion.BcdToInt(data[3]);

            DateTime dateTime;

            // Need to add the header year and month to the time.
            try
            {
                // Only the day and time of day are stored; the year and month come from the run
                // start. A day that does not exist in that month throws and gives MinValue.
                dateTime = new DateTime(year, month, day, hours, minutes, seconds);

                // Look for month rollover i.e. if day is less than start day then its next month
                if (dateTime.Day < matchDay)
                {
                    // A day before the start day is taken to fall in the next month. Example: a
                    // run starting on 30 January with a stored day of 02 gives 2 February.
                    dateTime = dateTime.AddMonths(1);
                }
            }
            catch (Exception)
            {
                dateTime = DateTime.MinValue;
            }

            return dateTime;
        }


        /// <summary>
        /// This function converts an 8 byte little-endian histogram time into a total value.
        /// </summary>
        /// <param name="data">The histogram time bytes</param>
        public static double HistogramByteToTotal(byte[] data)
        {
            if (data == null)
            {
                return Double.MinValue;
            }

            if (data.Length != (int)EHistogramSize.BYTES_IN_TOTAL)
            {
                return Double.MinValue;
            }

            // The bytes form a little-endian fixed-point number with 8 fractional bits. Byte 0 is
            // weighted 2^-8, byte 1 weighted 1, byte 2 weighted 256, and so on.
            double total = 0;
            double exponent = -8;

            for (int cntByte = 0; cntByte < (int)EHistogramSize.BYTES_IN_TOTAL; cntByte++)
            {
                // Example: 80 01 00 00 00 00 00 00 gives 0.5 + 1 = 1.5.
                total += data[cntByte] * Math.Pow(2.0, exponent);
                exponent = exponent + 8;
            }

            return total;
        }


        /// <summary>
        /// This function converts a 5 byte little-endian histogram time into a bin value.
        /// </summary>
        /// <param name="data">The histogram time bytes</param>
        public static double HistogramByteToBin(byte[] data)
        {
            if (data == null)
            {
                return Double.MinValue;
            }

            if (data.Length != (int)EHistogramSize.BYTES_IN_BIN)
            {
                return Double.MinValue;
            }

            // This uses the same fixed-point scale as the total, but over 5 bytes. Example: 00 3C
            // 00 00 00 gives 60.0.
            double bin = 0;
            double exponent = -8;

            for (int cntByte = 0; cntByte < (int)EHistogramSize.BYTES_IN_BIN; cntByte++)
            {
                // A 5-byte bin reaches just under 2^32.
                bin += data[cntByte] * Math.Pow(2.0, exponent);
                exponent = exponent + 8;
            }

            return bin;
        }


        #endregion

        #region Public methods

        /// <summary>
        /// Reads the instrument serial number.
        /// </summary>
        /// <returns>String representation of serial number.</returns>
        public string ReadSerialNumber()
        {
            CEL350HeaderRecord myHeaderRecord = GetInstrumentHeader();

            if (myHeaderRecord == null)
            {
                return null;
            }

            // Make string of 7 charcateres, pad with 0
            return myHeaderRecord.serialNumber.ToString("0000000");
        }


        private byte[] BuildCommand(string command)
        {
            // We know the size of the command to be sent and hence use the minimum possible
            // size block to send that size.

            byte blockSizeMin = CalcBlockSizeMin(command.Length);

            // The working buffer is sized for the largest frame (64 message bytes plus 5). Only
            // the first blockSizeMin + 5 bytes are returned.
            byte[] commandBuffer = new byte[MAX_PACKET_SIZE];
            Array.Clear(commandBuffer, 0, commandBuffer.Length);

            // Build the first two sync characters
            commandBuffer[0] = SYNC_BYTE;
            // The frame layout is: sync, ack, size code, message, then a 2-byte CRC.
            commandBuffer[1] = ACK_BYTE;

            // Build the 3rd byte.
            commandBuffer[2] = (byte)(0x40 | CalcBlockSizeCode(blockSizeMin));

            // Now build the command message
            int msgCnt = 3;

            foreach (char cmdChar in command)
            {
                commandBuffer[msgCnt++] = (byte)cmdChar;
            }

            // Now build the CRC and add that to the end of the message buffer
            ushort crc = CalculateCRC(ref commandBuffer, 1, (ushort)(blockSizeMin + 2));
            // The CRC covers bytes 1 to blockSizeMin + 2, so the ack, size code and message are
            // included but the sync byte is not. It is stored high byte first, unlike the
            // little-endian checksum of the binary blocks.
            commandBuffer[blockSizeMin + 3] = (byte)(crc >> 8);
            commandBuffer[blockSizeMin + 4] = (byte)crc;

            // Now copy dynamically sized array of min length
            byte[] commandReturn = new byte[blockSizeMin + 5];
            Array.Copy(commandBuffer, 0, commandReturn, 0, commandReturn.Length);

            return commandReturn;
        }


        private byte CalcBlockSizeMin(int length)
        {
            byte blockSizeMin;

            // Choose correct minimum block size to send command
            if (length <= 8)
            {
                // Lengths of 8 or fewer are sent at their exact size. Example: a 7-character
                // command gives size 7, code 7 and a 12-byte frame.
                blockSizeMin = (byte)length;
            }
            else
            {
                if (length < 16)
                {
                    blockSizeMin = 16;
                }
                else
                {
                    if (length <= 32)
                    {
                        blockSizeMin = 32;
                    }
                    else
                    {
                        blockSizeMin = 64;
                    }
                }
            }

            return blockSizeMin;
        }

        private byte CalcBlockSizeCode(int length)
        {
            byte blockSizeCode;

            if (length <= 8)
            {
                // Codes 0 to 8 are literal lengths, while codes 9, 10 and 11 stand for 16, 32 and
                // 64 bytes.
                blockSizeCode = (byte)length;
            }
            else
            {
                if (length <= 16)
                {
                    blockSizeCode = 9;
                }
                else
                {
                    if (length <= 32)
                    {
                        blockSizeCode = 10;
                    }
                    else
                    {
                        blockSizeCode = 11;
                    }
                }
            }

            return blockSizeCode;
        }

        private int CalcBufferBlockSize(byte blockSizeCode)
        {
            // Only the low nibble holds the size code. The upper bits (0x40 in BuildCommand) are
            // masked off.
            blockSizeCode &= 0x0f;
            byte bufferBlockSize;

            if (blockSizeCode <= 8)
            {
                bufferBlockSize = blockSizeCode;
            }
            else
            {
                if (blockSizeCode == 9)
                {
                    bufferBlockSize = 16;
                }
                else
                {
                    if (blockSizeCode == 10)
                    {
                        bufferBlockSize = 32;
                    }

                    else
                    {
                        bufferBlockSize = 64;
                    }
                }
            }

            return bufferBlockSize;
        }

        private bool CheckBlock(ref byte[] buffer)
        {
            // Security
            if (buffer == null)
            {
                return false;
            }

            if (buffer.Length < 3)
            {
                return false;
            }

            // Figure out how many bytes the command block should have
            int blockSizeMin = CalcBufferBlockSize(buffer[2]);

            // Do we have all the bytes to check the crc?
            if (buffer.Length < blockSizeMin + 5)
            {
                return false;
            }

            // Calculate and read the CRC
            ushort crcCalculated = CalculateCRC(ref buffer, 1, (ushort)(blockSizeMin + 2));
            // The received CRC is read high byte first, matching how BuildCommand writes it.
            ushort crcReceived = (ushort)((buffer[blockSizeMin + 3] << 8) | buffer[blockSizeMin + 4]);

            // Do they match?
            if (crcCalculated != crcReceived)
            {
                return false;
            }

            return true;
        }

        private ushort CalculateCRC(ref byte[] data, int startIndex, ushort iLength)
        {
            ushort index;
            ushort iCrc16 = 0;

            // Loop through message calculating the CRC16
            index = (ushort)startIndex;

            while (iLength > 0)
            {
                // This is a table-driven 16-bit CRC. Each step combines the high byte with the
                // next data byte to index the table, starting from 0.
                byte ch = (byte)(iCrc16 >> 8);
                ch ^= data[index];
                iCrc16 <<= 8;
                // crcTable holds signed shorts; the XOR result is narrowed back to 16 bits.
                iCrc16 = (ushort)(iCrc16 ^ crcTable[ch]);
                index++;
                iLength--;
            }

            return iCrc16;
        }


        /// <summary>
        /// Send the command block down the serial port and wait for it to be transmitted.
        /// </summary>
        /// <param name="buffer">The command to be sent.</param>
        private bool SendBuffer(byte[] buffer)
        {
            // Setup the transmit despatch
            port.WriteBinary(buffer);

            long now;

            // Watch the send queue until all is empty or we have waited 1 second.
            now = DateTime.Now.Ticks + 10000000;

            // 10,000,000 ticks of 100 ns is one second. The method returns true even when the
            // queue has not drained by then.
            while (DateTime.Now.Ticks < now)
            {
                if (port.BytesUsedTQ <= 0)
                {
                    break;
                }

                System.Threading.Thread.Sleep(0); // pump in some CPU time
            }

            return true;
        }

        private string GetStringFromBuffer(ref byte[] buffer)
        {
            // buffer must be non-null and at least 3 bytes long; byte 2 is read before any length
            // check.
            int blockSizeMin = CalcBufferBlockSize(buffer[2]);

            // Do we have all the bytes to check the crc?
            if (buffer.Length < blockSizeMin + 5)
            {
                return null;
            }

            byte[] returnBuffer = new byte[blockSizeMin];
            Array.Copy(buffer, 3, returnBuffer, 0, blockSizeMin);
            string resultBuffer = Conversion.ByteArrayToString(returnBuffer);
            // Trailing spaces that pad the fixed-size message area are removed.
            resultBuffer = resultBuffer.TrimEnd(new char[] { ' ' });

            return resultBuffer;
        }

        /// <summary>
        /// Write run data files to the covered drive
        /// </summary>
        public override void WriteInfoToDrive()
        {
            // Should never happen
            if (virtualFolder == null)
            {
                return;
            }

            // The file name is the last found serial number plus the run start to the second. Two
            // runs starting in the same second map to the same file, and the later one overwrites
            // it.
            int run = 0;

            // Create a file for each run
            foreach (SampleRecord sampleRecord in sampleRecords)
            {
                // Update the status
                MainForm.Instance.UpdateStatus(null, SRGeneral.WriteRunXOfY(run + 1, sampleRecords.Count), null, 0, sampleRecords.Count, 0, MainForm.EProgressShow.UNCHANGED);

                // Construct a path and file name, use serial number as first part of name
                String fullName = virtualFolder + Path.DirectorySeparatorChar + sampleRecord.BuildFilename(lastFoundSerialNumber) + SampleRecord.EXTENSION;

                // A failure to create or write one file closes it and is passed on to the caller.
                StreamWriter streamWriter = null;
                try
                {
                    // Create the output stream
                    streamWriter = new StreamWriter(fullName, false);

                    // Write common header information
                    streamWriter.WriteLine(FILE_HEADER);

                    // Every file starts with the header tag line and then this quoted version
                    // pair.
                    WriteQuotedStrings(ref streamWriter, FILE_VERSION, VersionClass.SHORT_VERSION_NUMBER);

                    // Write information about the run
                    sampleRecord.WriteInfoToFile(ref streamWriter);

                    // Housekeeping
                    streamWriter.Flush();
                    streamWriter.Close();
                    streamWriter = null;
                }
                catch (Exception)
                {
                    // Unable to create or write the file for some reason.
                    if (streamWriter != null)
                    {
                        streamWriter.Close();
                    }
                    throw;
                }

                run++;
            }
        }


        private static void WriteQuotedStrings(ref StreamWriter writer, string name, string value)
        {
            string line =
                FILE_QUOTE_CHAR +
                name +
                FILE_QUOTE_CHAR +
                FILE_SEPERATOR_CHAR +
                FILE_QUOTE_CHAR +
                value +
                FILE_QUOTE_CHAR;

            writer.WriteLine(line);
        }

        #endregion

        #region Option tab methods

        protected override InstrumentOptionTab OptionTab
        {
            get
            {
                // Create new option tab
                Cel35xOptionTab tab = new Cel35xOptionTab(this);

                // Fill in values
                tab.ActiveInSearch = activeInSearch;

                string[] myPorts = port.SystemPorts;
                tab.Ports = myPorts;

                if (port.UseUsbInterface)
                {
                    // Index 0 in the port list stands for the USB interface, so the named port is
                    // not selected in that case.
                    tab.PortIndex = 0;
                }
                else
                {
                    tab.PortString = port.PortName;
                }

                // Return the tab
                return tab;
            }

            set
            {
                if (value == null)
                {
                    return;
                }

                // Store new values
                activeInSearch = ((Cel35xOptionTab)value).ActiveInSearch;

                int portIndex = ((Cel35xOptionTab)value).PortIndex;
                string portString = ((Cel35xOptionTab)value).PortString;

                // Compare selected port with 'USB'
                if (portIndex == 0)
                {
                    // Choosing index 0 keeps the previous PortName, which is still saved to the
                    // ini file below.
                    port.UseUsbInterface = true;
                }
                else
                {
                    port.UseUsbInterface = false;
                    port.PortName = portString;
                }

                // Save values to ini-file
                IniFile.WriteBool(IniFile.CEL_35X, IniFile.ACTIVE_IN_SEARCH, activeInSearch);
                IniFile.WriteString(IniFile.CEL_35X, IniFile.PORT, port.PortName);
                IniFile.WriteBool(IniFile.CEL_35X, IniFile.USE_USB_INTERFACE, port.UseUsbInterface);
            }
        }

        #endregion

        #region Internal classes

        public class CEL350HeaderRecord
        {
            /// <summary>
            /// Bit flags within the bit mask.
            /// </summary>
            [FlagsAttribute]
            public enum EFlag
            {
                /// <summary>
                /// These are bit masks applied to header byte 58.
                /// </summary>
                NONE = (0),
                IN_RUN = (1),
                BATTERY_LOW = (0x10),
                OVERLOAD = (0x20),
            }


            /// <summary>
            /// Alarm state.
            /// </summary>
            public enum EAlarmMode
            {
                INVALID = Int32.MaxValue,
                DISABLED = 0,
                ENABLED = 1
            }


            /// <summary>
            /// Display mode.
            /// </summary>
            public enum EDisplayMode
            {
                INVALID = Int32.MaxValue,
                ISO = 0,
                OSHA = 1
            }


            /// <summary>
            /// Language.
            /// </summary>
            public enum ELanguage
            {
                INVALID = Int32.MaxValue,
                ENGLISH = 0,
                FRENCH = 1,
                GERMAN = 2,
                ITALIAN = 3,
                SPANISH = 4,
                PORTUGUESE = 5,
                UNKNOWN = 6
            };


            /// <summary>
            /// Intrinsically safe state.
            /// </summary>
            public enum EISState
            {
                UNKNOWN = 0,
                NON_IS = 1,
                IS = 2
            }


            /// <summary>
            /// Variant type
            /// </summary>
            public enum EVariant
            {
                /// <summary>
                /// 0xFF marks the X model. Variants that are not listed make ReadModel return null,
                /// so they are not permitted.
                /// </summary>
                STANDARD = 0x00,
                PLUS = 0x01,
                X_MODEL = 0xff
            }


            /// <summary>
            /// Sizes of data portions.
            /// </summary>
            public enum ESize
            {
                USER_TEXT = 12,
                SERIAL_NUMBER = 7
            }


            #region Variables

            // Indicates this is a valid snapshot
            public bool isValid = false;

            // Serial model number
            public int idNumber;

            // Variant - standard, plus or xModel
            public EVariant variant;

            // The bootloader preserves the current firmware version as a two byte BCD.
            // The firmware loader version is in the first byte; the Cel35x/plus/Xmodel version
            // is in this byte.
            public int firmwareVersion;

            // This byte is the firmware version revision part.
            public int firmwareIssue;

            // The intrinsically safe state.
            public EISState isState;

            // Instrument language ID - inv, english, french, german, italian, spanish, portuguese
            public ELanguage language;

            // Total size of memory 1 in bytes (This will be 2 x 16K).
            public int memoryOne;

            // Total size of memory 2 in bytes (This will be 2 x 16K).
            public int memoryTwo;

            // Measurement memory ring buffer size in bytes.
            public int totalUserMemory;

            // Intrument serail number
            public int serialNumber;

            // Display highest r.m.s. and peak levels: ISO, OSHA
            public EDisplayMode displayMode;

            // Actual time in seconds.s.
            public double autoCal;

            // LCD contrast setting (0..100)
            public int contrast;

            // Alarm State: Disabled, Enabled
            public EAlarmMode alarmMode;

            // Alarm thresholds.
            public double alarmIsoLaeqLow;
            public double alarmIsoLaeqHigh;
            public double alarmIsoCpeakLow;
            public double alarmIsoCpeakHigh;
            public double alarmOshaLavg;
            public double alarmOshaZpeak;

            // Line 1.
            public string topLine = string.Empty;

            // Line 2.
            public string bottomLine = string.Empty;

            // OverLoad
            public bool overloaded;

            // Battery Low.
            public bool batteryLow;

            // In Run
            public bool inRun;

            // The current screen
            public int currentScreen;

            // Voltage of main 3.3v supply in volts to appropriate resolution.
            public double voltageMain3p3;

            // Voltage of analogue 3.3v supply in volts to appropriate resolution.
            public double voltageAnalogue3p3;

            // Last cal in dB with respect to 1V rms at 1025 Hz or a message of the form:
            // "Cal < x.x dB" where x.x is a real number.
            public double lastCal;

            // Potentiometer setting when the high speed output was last calibrated:
            // -6.4 dB to + 6.35 dB
            public double lastCalPot;

            // Raw pot setting
            public int lastCalPotSetting;

            // The date and time of the last cal
            public DateTime lastCalTime = DateTime.MinValue;

            // Remember that run ring buffer stored all increments as multiples of 2,
            // hence bytes free is the max.
            public int freeUserMemory;

            // N.B. Run ring buffer stores all increments as multiples of 2, hence the divide.
            // P/up
            public int runsSaved;

            // Minutes of battery operation left (65535 maximum).
            public int batteryMinutesLeft;

            // Voltage of the measurement Nicad battery (2 - 3.2v) to the appropriate resolution.
            public double voltageBattery;

            // P/up: 3.3v supply to the DSP.
            public double voltageDSP3p3;

            // P/up: 1.8v supply to the DSP.
            public double voltageDSP1p8;

            // Current date and time.
            public DateTime currentTime = DateTime.MinValue;

            #endregion


            #region Constructor

            public CEL350HeaderRecord()
            {
            }

            public CEL350HeaderRecord(byte[] data)
            {
                try
                {
                    if (data.Length != (int)ECommsSize.HEADER_BLOCK)
                    {
                        return;
                    }

                    // Get the ID code - if it is not a 350, then go no further
                    idNumber = Conversion.BcdToInt(data[0]) + (Conversion.BcdToInt(data[1]) * 100);

                    // Bytes 0 and 1 hold the model ID as BCD, low two digits first. 0x50 0x03
                    // gives 50 + 300 = 350. Any other ID leaves isValid false.
                    if (idNumber != 350)
                    {
                        return;
                    }

                    // The variant - standard, Plus or X
                    variant = (EVariant)data[2];
                    // Fields are copied straight from fixed byte offsets of the 128-byte header.
                    // The IS state sits far out at byte 88.
                    firmwareVersion = data[3];
                    firmwareIssue = data[4];
                    isState = (EISState)data[88];

                    // Language - error if outside bounds
                    language = ByteToLanguage(data[5]);

                    if (language == ELanguage.INVALID)
                    {
                        return;
                    }

                    // Memory and sizes - convert to full lengths from multiples of 16K
                    memoryOne = data[6] * 16384;
                    // Memory sizes are stored as counts of 16 KB units. A stored 2 gives 32768
                    // bytes.
                    memoryTwo = data[7] * 16384;

                    // Values returned are multiples of 2
                    totalUserMemory = (data[8] + data[9] * 256) * 2;

                    // Serial number - convert from ASCII to integer
                    byte[] bcdTemp = new byte[(int)ESize.SERIAL_NUMBER];
                    // The serial number is 7 ASCII digits at bytes 10 to 16.
                    Array.Copy(data, 10, bcdTemp, 0, (int)ESize.SERIAL_NUMBER);
                    serialNumber = ByteToSerialNumber(bcdTemp);

                    // Convert the display mode - give up if an unknown mode appears
                    displayMode = ByteToDisplayMode(data[17]);

                    if (displayMode == EDisplayMode.INVALID)
                    {
                        return;
                    }

                    // Convert the unneeded screen text into strings
                    topLine = string.Empty;
                    int val;
                    for (val = 0; val < (int)ESize.USER_TEXT; val++)
                    {
                        // Each byte is taken as one character, with no encoding applied.
                        topLine += (char)data[val + 18];
                    }

                    bottomLine = string.Empty;
                    for (val = 0; val < (int)ESize.USER_TEXT; val++)
                    {
                        bottomLine += (char)data[val + 30];
                    }

                    // Convert the time to seconds.tenths and return string
                    autoCal = (data[42] + (data[43] * 256)) * 0.1;

                    // LCD contrast
                    contrast = data[44];

                    // Convert the alarm mode - give up if something invalid
                    alarmMode = ByteToAlarmMode(data[45]);

                    if (alarmMode == EAlarmMode.INVALID)
                    {
                        return;
                    }

                    // Thresholds
                    alarmIsoLaeqLow = ((data[46] + (data[47] * 256)) * 0.1);
                    alarmIsoLaeqHigh = ((data[48] + (data[49] * 256)) * 0.1);
                    alarmIsoCpeakLow = ((data[50] + (data[51] * 256)) * 0.1);
                    alarmIsoCpeakHigh = ((data[52] + (data[53] * 256)) * 0.1);
                    alarmOshaLavg = ((data[54] + (data[55] * 256)) * 0.1);
                    alarmOshaZpeak = ((data[56] + (data[57] * 256)) * 0.1);

                    // Status flags
                    overloaded = (data[58] & (int)EFlag.OVERLOAD) == (int)EFlag.OVERLOAD;
                    // All three flags come from the same status byte 58.
                    batteryLow = (data[58] & (int)EFlag.BATTERY_LOW) == (int)EFlag.BATTERY_LOW;
                    inRun = (data[58] & (int)EFlag.IN_RUN) == (int)EFlag.IN_RUN;
                    currentScreen = data[59];

                    // Volatages are multiples of 0.01
                    voltageMain3p3 = (data[60] + (data[61] * 256)) * 0.01;
                    voltageAnalogue3p3 = (data[62] + (data[63] * 256)) * 0.01;

                    // Multiples of 3.125E-3 dB
                    lastCal = (data[64] + (data[65] * 256)) * 0.003125;

                    // The pot setting presented as a decibel in 5E-2 increments.
                    lastCalPot = (sbyte)data[66] * 0.05;

                    // The raw count value of the pot setting
                    lastCalPotSetting = data[67];

                    // Pop out the last cal time, using the last cal level as a last cal status flag
                    byte[] timeBuffer = new byte[(int)ECommsSize.DATE_TIME];

                    // A last-cal level of exactly 0 means no calibration, so the stored date is
                    // not decoded. Example of scaling: 32000 * 0.003125 = 100.0 dB.
                    if (lastCal == 0)
                    {
                        lastCalTime = DateTime.MinValue;
                    }
                    else
                    {
                        Array.Copy(data, 68, timeBuffer, 0, (int)ECommsSize.DATE_TIME);
                        lastCalTime = ByteToDateTime(timeBuffer);
                    }

                    // Remember this is stored as an increments of 2
                    freeUserMemory = (data[74] + (data[75] * 256)) * 2;

                    // The number of saved runs
                    runsSaved = data[76] + (data[77] * 256);

                    // Minutes of battery operation left
                    batteryMinutesLeft = data[78] + (data[79] * 256);

                    // Volatage of the battery 
                    voltageBattery = ((data[80] + (data[81] * 256)) * 0.01);

                    // Current date and time
                    Array.Copy(data, 82, timeBuffer, 0, (int)ECommsSize.DATE_TIME);
                    currentTime = ByteToDateTime(timeBuffer);

                    // Internal voltages (P/Up)
                    voltageDSP3p3 = ((data[92] + (data[93] * 256)) * 0.01);
                    // Supplies are stored in 0.01 V steps, so 330 reads as 3.30 V.
                    voltageDSP1p8 = ((data[94] + (data[95] * 256)) * 0.01);

                    // Everything is shiny
                    isValid = true;
                }
                catch (Exception)
                {
                    isValid = false;
                }
            }

            #endregion


            #region Function Support Methods

            /// <summary>
            /// Convert a byte into a language enum.
            /// </summary>
            /// <param name="languageIn">Language byte.</param>
            /// <returns></returns>
            public static ELanguage ByteToLanguage(byte languageIn)
            {
                // A byte is never negative, so this branch is never taken. Values of 6 and above
                // map to UNKNOWN, so language never makes the header invalid.
                if (languageIn < (int)ELanguage.ENGLISH)
                {
                    return ELanguage.INVALID;
                }

                if (languageIn >= (int)ELanguage.UNKNOWN)
                {
                    return ELanguage.UNKNOWN;
                }

                return (ELanguage)languageIn;
            }


            /// <summary>
            /// Convert a byte into a display mode enum.
            /// </summary>
            /// <param name="displayModeIn">Display mode byte.</param>
            /// <returns></returns>
            public static EDisplayMode ByteToDisplayMode(byte displayModeIn)
            {
                if (displayModeIn < (int)EDisplayMode.ISO)
                {
                    return EDisplayMode.INVALID;
                }

                if (displayModeIn > (int)EDisplayMode.OSHA)
                {
                    return EDisplayMode.INVALID;
                }

                return (EDisplayMode)displayModeIn;
            }

            /// <summary>
            /// Convert a byte into an alarm mode enum.
            /// </summary>
            /// <param name="alarmModeIn">Alarm mode byte.</param>
            /// <returns></returns>
            public static EAlarmMode ByteToAlarmMode(byte alarmModeIn)
            {
                if (alarmModeIn < (int)EAlarmMode.DISABLED)
                {
                    return EAlarmMode.INVALID;
                }

                if (alarmModeIn > (int)EAlarmMode.ENABLED)
                {
                    return EAlarmMode.INVALID;
                }

                return (EAlarmMode)alarmModeIn;
            }


            /// <summary>
            /// Convert a byte array into an integer.
            /// </summary>
            /// <param name="data">Byte array.</param>
            /// <returns>Integer version of serial number.</returns>
            public static int ByteToSerialNumber(byte[] data)
            {
                if (data == null)
                {
                    return 0;
                }

                if (data.Length != (int)ESize.SERIAL_NUMBER)
                {
                    return 0;
                }

                // Convert to an integer
                int val = 0;

                for (int loop = 0; loop < (int)ESize.SERIAL_NUMBER; loop++)
                {
                    val *= 10;
                    // Each byte is taken as an ASCII digit. Example: "0012345" gives 12345, and
                    // ReadSerialNumber pads it back to 7 digits.
                    val += data[loop] - '0';
                }

                return val;
            }

            #endregion
        } // pseudo struct CEL350HeaderRecord

        public enum ECountSize
        {
            N08_COUNT_RECORD = 8
        }

        public class CEL35XCountRecord
        {
            #region Constants

            private const string HEADER = "<Peak Count>";
            private const string COUNT_135_DB = "135dB";
            private const string COUNT_137_DB = "137dB";
            private const string COUNT_140_DB = "140dB";

            #endregion

            #region Variables

            public int count135dB;
            public int count137dB;
            public int count140dB;
            public bool valid = false;

            #endregion

            #region Constructor

            public CEL35XCountRecord()
            {
            }

            public CEL35XCountRecord(byte[] data)
            {
                // Consistency
                if (data == null)
                {
                    return;
                }

                if (data.Length < (int)ECountSize.N08_COUNT_RECORD)
                {
                    return;
                }

                // Extract record parts
                try
                {
                    // The three counts are 16-bit little-endian words at bytes 0 to 5, and bytes 6
                    // and 7 are not read. A count can be 0 to 65535.
                    count135dB = data[0] + (data[1] << 8);
                    count137dB = data[2] + (data[3] << 8);
                    count140dB = data[4] + (data[5] << 8);
                }
                catch
                {
                    return;
                }

                // Everything is good
                valid = true;
            }

            #endregion

            #region StreamWriter

            public void WriteInfoToFile(ref StreamWriter writer)
            {
                string line = HEADER;
                writer.WriteLine(line);

                WriteQuotedStrings(ref writer, COUNT_135_DB,
                    Conversion.IntToStringGB(this.count135dB));

                WriteQuotedStrings(ref writer, COUNT_137_DB,
                    Conversion.IntToStringGB(this.count137dB));

                WriteQuotedStrings(ref writer, COUNT_140_DB,
                    Conversion.IntToStringGB(this.count140dB));
            }

            #endregion
        }

        /// <summary>
        /// Bit flags within the bit mask.
        /// </summary>
        [FlagsAttribute]
        public enum ECumulativeFlag
        {
            NONE = (0),
            BATTERY_LOW = (0x10),
            OVERLOAD = (0x20)
        }

        public enum ECumulativeOffset
        {
            FIRST_CAL_AFTER = 2,
            HISTOGRAM_Q3 = 120,
            HISTOGRAM_Q5 = 236
        }

        public enum ECumulativeSize
        {
            CUMULATIVE_RECORD = 368,
            DATE = 6,
            SHORT_DATE = 4,
            BCD_TIME_SPAN = 4,
            BINARY_TIME_SPAN = 4,
            FLOAT = 4,
            CAL_BLOCK = 10
        }


        public class CEL350CumulativeRecord
        {
            #region Constants

            private const string RUN_HEADER = "<Run>";
            private const string CUMULATIVE_HEADER = "<Cumulative>";
            private const string CALIBRATION_HEADER = "<Calibration>";
            private const string BLANK_TIME = "                   ";
            private const string RUN_NUMBER = "RunNumber";
            private const string SAMPLE_COUNT = "Sample Count";
            private const string PROFILE_RECORD_COUNT = "ProfileRecordCount";
            private const string START_TIME = "Start";
            private const string DURATION = "Duration";
            private const string END_TIME = "End";
            private const string OVERLOAD = "Overload";
            private const string BATTERY_LOW = "Battery Low";
            private const string CAL_BEFORE_DATE = "Before Cal Date";
            private const string CAL_BEFORE_POT = "Before Cal Pot";
            private const string CAL_BEFORE_POT_DB = "Before Cal Pot dB";
            private const string CAL_BEFORE_SPL = "Before Cal SPL";
            private const string CAL_AFTER_DATE = "After Cal Date";
            private const string CAL_AFTER_POT = "After Cal Pot";
            private const string CAL_AFTER_POT_DB = "After Cal Pot dB";
            private const string CAL_AFTER_SPL = "After Cal SPL";
            private const string LAEQ = "LAeq";
            private const string LCEQ = "LCeq";
            private const string LAVG_FIXED = "Lavg Fixed";
            private const string LAIEQ = "LAIeq";
            private const string PA2HRS = "Pa2Hrs";
            private const string PA2SEC = "Pa2Sec";
            private const string DOSE_FIXED = "Dose Fixed";
            private const string LCEQ_DOSE = "LCeq Dose";
            private const string ZPEAK = "Zpeak";
            private const string ZPEAK_TIME = "Zpeak Time";
            private const string CPEAK = "Cpeak";
            private const string CPEAK_TIME = "Cpeak Time";
            private const string APEAK = "Apeak";
            private const string APEAK_TIME = "Apeak Time";
            private const string LAS_MAX = "LASmax";
            private const string LAS_MAX_TIME = "LASmax Time";
            private const string LAF_MAX = "LAFmax";
            private const string LAF_MAX_TIME = "LAFmax Time";
            private const string LAI_MAX = "LAImax";
            private const string LAI_MAX_TIME = "LAImax Time";
            private const string LAS_MIN = "LASmin";
            private const string LAS_MIN_TIME = "LASmin Time";
            private const string LAF_MIN = "LAFmin";
            private const string LAF_MIN_TIME = "LAFmin Time";
            private const string LAI_MIN = "LAImin";
            private const string LAI_MIN_TIME = "LAImin Time";
            private const string OVERLOAD_DURATION = "Overload Duration";
            private const string UNDERRANGE_DURATION = "Underrange Duration";
            private const string OVER_140_DURATION = "Over 140 dB Duration";

            #endregion

            #region Variables

            // Indicates this is a valid snapshot
            public bool valid = false;

            // The run number.
            public Int32 runNumber;

            // The number of 60 sample records i.e. profile records.
            public int profileRecordCount;

            // Values between -03.125 and + 906.25 dB
            public double calAfterSPL;

            // Values in dB between -6.4 and + 6.35 in 50 mdB.
            public double calAfterPotDB;

            // Pot setting - Raw count.
            public int calAfterPot;

            // Date and time that cal after performed.
            public DateTime calAfterDate = DateTime.MinValue;

            // Values between -03.125 and + 906.25 dB.
            public double calBeforeSPL;

            // Values in dB between -6.4 and + 6.35 in 50 mdB.
            public double calBeforePotDB;

            // Pot setting - Raw count.
            public int calBeforePot;

            // Date and time that cal before performed.
            public DateTime calBeforeDate = DateTime.MinValue;

            // Offset in dB to add to yield measured value in dB SPL.
            public double rangeOffset;

            // The SD time.
            public DateTime startDate = DateTime.MinValue;

            // Time in Hours(0..255), Minutes, Seconds.hundredths.
            public LongHourTimeSpan duration = new LongHourTimeSpan();

            // The full sample time with hundredths precision.
            public DateTime endDate = DateTime.MinValue;

            // Overload occured indicator.
            public bool overload;

            // Battery Low occured indicator.
            public bool batteryLow;

            // Values in dB between -96.25 and 497.5 dB.
            public double laeq;

            // Values in dB between -96.25 and 497.5 dB.
            public double lceq = INVALID_VALUE;

            // Values in dB between -96.25 and 497.5 dB.
            public double lavgFixed;

            // Values in dB between -96.25 and 497.5 dB.
            public double laieq;

            // Values in Pa2 *h between 04.0E-9 and 15500 Pa2 *h.
            public double pa2hrs;

            // Values in Pa2 *s between 04.0E-9 and 1316. Pa2 *s.
            public double pa2sec;

            // Values between 0 and 999.9 %
            public double doseFixed;

            // Values in dB between -96.25 and 497.5 dB.
            public double lceqDose = INVALID_VALUE;

            // Values in dB between -96.25 and 906.2 dB.
            public double zpeakMax;

            // Time of Zpeak sample.
            public DateTime zpeakMaxTime = DateTime.MinValue;

            // Values in dB between -96.25 and 906.2 dB.
            public double cpeakMax;

            // Time of Cpeak sample.
            public DateTime cpeakMaxTime = DateTime.MinValue;

            // Values in dB between -96.25 and 906.2 dB.
            public double apeakMax;

            // Time of Apeak sample.
            public DateTime apeakMaxTime = DateTime.MinValue;

            // Values in dB between -96.25 and 497.5 dB.
            public double lasMax;

            // Time of maximum sample.
            public DateTime lasMaxTime = DateTime.MinValue;

            // Values in dB between -96.25 and 497.5 dB.
            public double lafMax;

            // Time of maximum sample.
            public DateTime lafMaxTime = DateTime.MinValue;

            // Values in dB between -96.25 and 497.5 dB.
            public double laiMax;

            // Time of maximum sample.
            public DateTime laiMaxTime = DateTime.MinValue;

            // Values in dB between -96.25 and 497.5 dB.
            public double lasMin;

            // Time of mimimum sample.
            public DateTime lasMinTime = DateTime.MinValue;

            // Values in dB between -96.25 and 497.5 dB.
            public double lafMin;

            // Time of mimimum sample.
            public DateTime lafMinTime = DateTime.MinValue;

            // Values in dB between -96.25 and 497.5 dB.
            public double laiMin;

            // Time of mimimum sample.
            public DateTime laiMinTime = DateTime.MinValue;

            // Time in Hours(0..255), Minutes, Seconds.hundredths.
            public LongHourTimeSpan overloadDuration = new LongHourTimeSpan();

            // Time in Hours(0..255), Minutes, Seconds.hundredths.
            public LongHourTimeSpan underRangeDuration = new LongHourTimeSpan();

            // Time in Hours(0..255), Minutes, Seconds.hundredths.
            public LongHourTimeSpan over140Duration = new LongHourTimeSpan();

            // The number of samples.
            public Int32 sampleCount;

            #endregion

            #region Constructor

            public CEL350CumulativeRecord()
            {
            }

            public CEL350CumulativeRecord(byte[] data, ref CEL350HeaderRecord header, int run)
            {
                try
                {
                    // Consistency
                    if (data == null)
                    {
                        return;
                    }

                    // Exactly 368 bytes are required.
                    if (data.Length != (int)ECumulativeSize.CUMULATIVE_RECORD)
                    {
                        return;
                    }

                    // Some working data
                    byte[] dateBuffer = new byte[(int)ECumulativeSize.DATE];

                    // Save the run number since this is missing!
                    runNumber = run;

                    // Profile records - the size is held in 2 byte words
                    profileRecordCount = (data[0] + (data[1] * 256)) / 3;

                    // Calibration levels are stored in 0.003125 dB steps.
                    calAfterSPL =
                        Formatting.RoundToPointZeroOne((data[(int)ECumulativeOffset.FIRST_CAL_AFTER + 0] +
                                                        (data[(int)ECumulativeOffset.FIRST_CAL_AFTER + 1] * 256)) *
                                                       0.003125);
                    // The pot setting is a signed byte in 0.05 dB steps. 0xF0 is -16, which gives
                    // -0.8 dB.
                    calAfterPotDB =
                        Formatting.RoundToPointZeroOne(
                            (sbyte)data[(int)ECumulativeOffset.FIRST_CAL_AFTER + 2] * 0.05);
                    calAfterPot = data[(int)ECumulativeOffset.FIRST_CAL_AFTER + 3];

                    // No calibration level means no calibration date
                    if (calAfterSPL == 0)
                    {
                        calAfterDate = DateTime.MinValue;
                    }
                    else
                    {
                        // The calibration block is 10 bytes: 2 for the level, 1 for the pot in dB,
                        // 1 for the raw pot, and 6 for the date. The second block follows at
                        // offset 12.
                        Array.Copy(data, (int)ECumulativeOffset.FIRST_CAL_AFTER + 4, dateBuffer, 0,
                            (int)ECumulativeSize.DATE);
                        calAfterDate = Cel35x.ByteToDateTime(dateBuffer);
                    }

                    // Calibration data
                    int cal2Offset = (int)ECumulativeOffset.FIRST_CAL_AFTER +
                                     (int)ECumulativeSize.CAL_BLOCK;

                    calBeforeSPL =
                        Formatting.RoundToPointZeroOne((data[cal2Offset + 0] + (data[cal2Offset + 1] * 256)) *
                                                       0.003125);
                    calBeforePotDB =
                        Formatting.RoundToPointZeroOne((sbyte)data[cal2Offset + 2] * 0.05);
                    calBeforePot = data[cal2Offset + 3];

                    // No calibration level means no calibration date
                    if (calBeforeSPL == 0)
                    {
                        calBeforeDate = DateTime.MinValue;
                    }
                    else
                    {
                        Array.Copy(data, cal2Offset + 4, dateBuffer, 0, (int)ECumulativeSize.DATE);
                        calBeforeDate = Cel35x.ByteToDateTime(dateBuffer);
                    }

                    // rangeOffset is added to every level below, and to every profile value, to
                    // give dB SPL.
                    rangeOffset = (data[22] + (data[23] * 256)) * 0.003125;

                    // Start time
                    Array.Copy(data, 24, dateBuffer, 0, (int)ECumulativeSize.DATE);
                    startDate = Cel35x.ByteToDateTime(dateBuffer);

                    // Without a start date the run cannot be used
                    if (startDate == DateTime.MinValue)
                    {
                        return;
                    }

                    // Include hours in calculation
                    int runTime = Conversion.BcdToInt(data[30]) * (60 * 60 * 1000);
                    // Hours, minutes and seconds are each one BCD byte, converted here to
                    // milliseconds.
                    runTime += Conversion.BcdToInt(data[31]) * (60 * 1000);
                    runTime += Conversion.BcdToInt(data[32]) * 1000;
                    runTime += Conversion.BcdToInt(data[33]) * 10;
                    duration = new LongHourTimeSpan(runTime);

                    // Use add method to add time - Note milliseconds are spurious.
                    endDate = startDate.AddMilliseconds(runTime);

                    // Flags and levels - each level has the range offset added.
                    overload = (data[34] & (int)ECumulativeFlag.OVERLOAD) ==
                               (int)ECumulativeFlag.OVERLOAD;
                    // The flags use the same bit masks as the header status byte.
                    batteryLow = (data[34] & (int)ECumulativeFlag.BATTERY_LOW) ==
                                 (int)ECumulativeFlag.BATTERY_LOW;
                    // Levels are stored as unsigned 16-bit counts of 0.003125 dB, offset by
                    // rangeOffset. Example: 25600 counts plus an offset of 10 gives 90.0.
                    laeq = Formatting.RoundToPointOne((data[36] + (data[37] * 256)) * 0.003125 +
                                                    rangeOffset);
                    lavgFixed = Formatting.RoundToPointOne((data[38] + (data[39] * 256)) * 0.003125 +
                                                    rangeOffset);
                    laieq = Formatting.RoundToPointOne((data[40] + (data[41] * 256)) * 0.003125 +
                                                    rangeOffset);

                    // Some working data
                    byte[] floatBuffer = new byte[(int)ECumulativeSize.FLOAT];

                    // Values in Pa2h and Pa2s
                    Array.Copy(data, 42, floatBuffer, 0, (int)ECumulativeSize.FLOAT);
                    // pa2sec is derived from the rounded Pa²h value times 3600, not read from the
                    // data.
                    pa2hrs = Formatting.RoundToPointZeroOne(ByteFloatToDouble(floatBuffer));
                    pa2sec = Formatting.RoundToPointZeroOne(pa2hrs * 3600);

                    // Values in percent
                    Array.Copy(data, 46, floatBuffer, 0, (int)ECumulativeSize.FLOAT);
                    doseFixed = Formatting.RoundToPointZeroOne(ByteFloatToDouble(floatBuffer));

                    // Peak levels
                    zpeakMax = Formatting.RoundToPointOne((data[50] + (data[51] * 256)) * 0.003125 +
                                                    rangeOffset);
                    cpeakMax = Formatting.RoundToPointOne((data[52] + (data[53] * 256)) * 0.003125 +
                                                    rangeOffset);
                    apeakMax = Formatting.RoundToPointOne((data[54] + (data[55] * 256)) * 0.003125 +
                                                    rangeOffset);

                    // Some working data
                    byte[] shortDataBuffer = new byte[(int)ECumulativeSize.SHORT_DATE];

                    Array.Copy(data, 56, shortDataBuffer, 0, (int)ECumulativeSize.SHORT_DATE);
                    // Each peak and max/min time is stored as day plus time of day and is anchored
                    // to the run start. Any one that fails to decode leaves the record invalid.
                    zpeakMaxTime = Cel35x.ShortByteToDateTime(shortDataBuffer, startDate.Year,
                        startDate.Month, startDate.Day);

                    // There are no markers in the download so this is all we can do.
                    if (zpeakMaxTime == DateTime.MinValue)
                    {
                        return;
                    }

                    Array.Copy(data, 60, shortDataBuffer, 0, (int)ECumulativeSize.SHORT_DATE);
                    cpeakMaxTime = Cel35x.ShortByteToDateTime(shortDataBuffer, startDate.Year,
                        startDate.Month, startDate.Day);

                    if (cpeakMaxTime == DateTime.MinValue)
                    {
                        return;
                    }

                    Array.Copy(data, 64, shortDataBuffer, 0, (int)ECumulativeSize.SHORT_DATE);
                    apeakMaxTime = Cel35x.ShortByteToDateTime(shortDataBuffer, startDate.Year,
                        startDate.Month, startDate.Day);

                    if (apeakMaxTime == DateTime.MinValue)
                    {
                        return;
                    }

                    lasMax = Formatting.RoundToPointOne((data[68] + (data[69] * 256)) * 0.003125 +
                                                   rangeOffset);
                    lafMax = Formatting.RoundToPointOne((data[70] + (data[71] * 256)) * 0.003125 +
                                                   rangeOffset);
                    laiMax = Formatting.RoundToPointOne((data[72] + (data[73] * 256)) * 0.003125 +
                                                   rangeOffset);

                    Array.Copy(data, 74, shortDataBuffer, 0, (int)ECumulativeSize.SHORT_DATE);
                    lasMaxTime = Cel35x.ShortByteToDateTime(shortDataBuffer, startDate.Year,
                        startDate.Month, startDate.Day);

                    if (lasMaxTime == DateTime.MinValue)
                    {
                        return;
                    }

                    Array.Copy(data, 78, shortDataBuffer, 0, (int)ECumulativeSize.SHORT_DATE);
                    lafMaxTime = Cel35x.ShortByteToDateTime(shortDataBuffer, startDate.Year,
                        startDate.Month, startDate.Day);

                    if (lafMaxTime == DateTime.MinValue)
                    {
                        return;
                    }

                    Array.Copy(data, 82, shortDataBuffer, 0, (int)ECumulativeSize.SHORT_DATE);
                    laiMaxTime = Cel35x.ShortByteToDateTime(shortDataBuffer, startDate.Year,
                        startDate.Month, startDate.Day);

                    if (laiMaxTime == DateTime.MinValue)
                    {
                        return;
                    }

                    lasMin = Formatting.RoundToPointOne((data[86] + (data[87] * 256)) * 0.003125 +
                                                   rangeOffset);
                    lafMin = Formatting.RoundToPointOne((data[88] + (data[89] * 256)) * 0.003125 +
                                                   rangeOffset);
                    laiMin = Formatting.RoundToPointOne((data[90] + (data[91] * 256)) * 0.003125 +
                                                   rangeOffset);
                    Array.Copy(data, 92, shortDataBuffer, 0, (int)ECumulativeSize.SHORT_DATE);
                    lasMinTime = Cel35x.ShortByteToDateTime(shortDataBuffer, startDate.Year,
                        startDate.Month, startDate.Day);

                    if (lasMinTime == DateTime.MinValue)
                    {
                        return;
                    }

                    Array.Copy(data, 96, shortDataBuffer, 0, (int)ECumulativeSize.SHORT_DATE);
                    lafMinTime = Cel35x.ShortByteToDateTime(shortDataBuffer, startDate.Year,
                        startDate.Month, startDate.Day);

                    if (lafMinTime == DateTime.MinValue)
                    {
                        return;
                    }

                    Array.Copy(data, 100, shortDataBuffer, 0, (int)ECumulativeSize.SHORT_DATE);
                    laiMinTime = Cel35x.ShortByteToDateTime(shortDataBuffer, startDate.Year,
                        startDate.Month, startDate.Day);

                    if (laiMinTime == DateTime.MinValue)
                    {
                        return;
                    }

                    // Turn the durations (hundredths) into milliseconds
                    runTime = (data[104] + (data[105] << 8) + (data[106] << 16) + (data[107] << 24)) * 10;
                    // Durations are 32-bit little-endian counts of hundredths of a second, times
                    // 10 to give milliseconds. Example: 6000 counts is 60,000 ms, or 1 minute.
                    overloadDuration = new LongHourTimeSpan(runTime);
                    runTime = (data[108] + (data[109] << 8) + (data[110] << 16) + (data[111] << 24)) * 10;
                    underRangeDuration = new LongHourTimeSpan(runTime);
                    runTime = (data[112] + (data[113] << 8) + (data[114] << 16) + (data[115] << 24)) * 10;
                    over140Duration = new LongHourTimeSpan(runTime);

                    // Sample count
                    sampleCount = data[116] + (data[117] << 8) + (data[118] << 16) + (data[119] << 24);

                    // CEL350+ or CEL352+ has additional entires for LCeq and LCeqDose
                    if (header.variant == CEL350HeaderRecord.EVariant.PLUS)
                    {
                        // Only the PLUS variant fills these two fields. For other variants they
                        // stay INVALID_VALUE and are left out of the file.
                        lceq = Formatting.RoundToPointOne((data[352] + (data[353] * 256)) * 0.003125 +
                            rangeOffset);

                        byte[] longBuffer = new byte[(int)EHistogramSize.BYTES_IN_TOTAL];

                        // The LCeq Dose value is held as an 8 byte total, after LCeq
                        Array.Copy(data, 354, longBuffer, 0, (int)EHistogramSize.BYTES_IN_TOTAL);
                        this.lceqDose = HistogramByteToTotal(longBuffer);
                    }


                    //====================================================================================
                    // Some files return an incorrect checksum, so we now have to perform a few security 
                    // checks to be sure that the data is valid.
                    //====================================================================================

                    // Remove the passthrough bytes
                    byte[] oldCal1 = new byte[(int)ECumulativeSize.CAL_BLOCK];
                    // Bytes 2 to 11 (the after-cal block) are zeroed while the checksum is
                    // computed, then restored. This means the stored checksum is checked as if
                    // that block were all zero.
                    Array.Copy(data, (int)ECumulativeOffset.FIRST_CAL_AFTER, oldCal1, 0, (int)ECumulativeSize.CAL_BLOCK);
                    Array.Clear(data, (int)ECumulativeOffset.FIRST_CAL_AFTER, (int)ECumulativeSize.CAL_BLOCK);

                    // The checksum covers bytes 0 to 365, and the stored value sits little-endian
                    // in bytes 366 and 367.
                    ushort calcChecksum = Cel35x.CalcCheckSum(data, 366);

                    // Replace passthough bytes
                    Array.Copy(oldCal1, 0, data, (int)ECumulativeOffset.FIRST_CAL_AFTER, (int)ECumulativeSize.CAL_BLOCK);

                    // Get the provided checksum
                    ushort readChecksum = (ushort)(data[366] + (data[367] << 8));

                    // A mismatch leaves valid false, and ConvertDataToRuns then stops taking
                    // further runs.
                    if (calcChecksum != readChecksum)
                    {
                        return;
                    }

                    // Everything is shiny
                    valid = true;
                }
                catch (Exception)
                {
                    valid = false;
                }
            }

            #endregion

            #region StreamWriter

            public void WriteInfoToFile(ref StreamWriter writer)
            {
                writer.WriteLine(RUN_HEADER);

                // Common data
                WriteQuotedStrings(ref writer, RUN_NUMBER, this.runNumber.ToString());

                WriteQuotedStrings(ref writer, START_TIME,
                    this.startDate.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, DURATION,
                    this.duration.ToString());

                WriteQuotedStrings(ref writer, SAMPLE_COUNT,
                    this.sampleCount.ToString());

                WriteQuotedStrings(ref writer, PROFILE_RECORD_COUNT,
                    this.profileRecordCount.ToString());

                WriteQuotedStrings(ref writer, OVERLOAD,
                    this.overload ? YES : NO);

                WriteQuotedStrings(ref writer, BATTERY_LOW,
                    this.batteryLow ? YES : NO);

                // Calibration information
                writer.WriteLine(CALIBRATION_HEADER);

                // A missing date is written as 19 spaces, the same width as DATE_FORMAT, so the
                // columns stay aligned.
                if (this.calBeforeDate == DateTime.MinValue)
                {
                    WriteQuotedStrings(ref writer, CAL_BEFORE_DATE, BLANK_TIME);
                }
                else
                {
                    WriteQuotedStrings(ref writer, CAL_BEFORE_DATE,
                        this.calBeforeDate.ToString(DATE_FORMAT));
                }

                WriteQuotedStrings(ref writer, CAL_BEFORE_POT,
                    this.calBeforePot.ToString());

                WriteQuotedStrings(ref writer, CAL_BEFORE_POT_DB,
                    Conversion.DoubleToStringGB(this.calBeforePotDB, "0.0"));

                WriteQuotedStrings(ref writer, CAL_BEFORE_SPL,
                    Conversion.DoubleToStringGB(this.calBeforeSPL, "0.0"));

                if (this.calAfterDate == DateTime.MinValue)
                {
                    WriteQuotedStrings(ref writer, CAL_AFTER_DATE, BLANK_TIME);
                }
                else
                {
                    WriteQuotedStrings(ref writer, CAL_AFTER_DATE,
                        this.calAfterDate.ToString(DATE_FORMAT));
                }

                WriteQuotedStrings(ref writer, CAL_AFTER_POT,
                    this.calAfterPot.ToString());

                WriteQuotedStrings(ref writer, CAL_AFTER_POT_DB,
                    Conversion.DoubleToStringGB(this.calAfterPotDB, "0.0"));

                WriteQuotedStrings(ref writer, CAL_AFTER_SPL,
                    Conversion.DoubleToStringGB(this.calAfterSPL, "0.0"));

                // Cumulative information
                writer.WriteLine(CUMULATIVE_HEADER);

                WriteQuotedStrings(ref writer, LAEQ,
                    Conversion.DoubleToStringGB(this.laeq, "0.0"));

                // INVALID_VALUE works as a sentinel: the line is written only when a PLUS header
                // filled in the value.
                if (this.lceq != Cel35x.INVALID_VALUE)
                {
                    WriteQuotedStrings(ref writer, LCEQ,
                        Conversion.DoubleToStringGB(this.lceq, "0.0"));
                }

                WriteQuotedStrings(ref writer, LAVG_FIXED,
                    Conversion.DoubleToStringGB(this.lavgFixed, "0.0"));

                WriteQuotedStrings(ref writer, LAIEQ,
                    Conversion.DoubleToStringGB(this.laieq, "0.0"));

                WriteQuotedStrings(ref writer, PA2HRS,
                    Conversion.DoubleToStringGB(this.pa2hrs, "0.00"));

                WriteQuotedStrings(ref writer, PA2SEC,
                    Conversion.DoubleToStringGB(this.pa2sec, "0.0"));

                WriteQuotedStrings(ref writer, DOSE_FIXED,
                    Conversion.DoubleToStringGB(this.doseFixed, "0.0"));

                if (this.lceqDose != Cel35x.INVALID_VALUE)
                {
                    WriteQuotedStrings(ref writer, LCEQ_DOSE,
                        Conversion.DoubleToStringGB(this.lceqDose, "0.0"));
                }

                WriteQuotedStrings(ref writer, ZPEAK,
                    Conversion.DoubleToStringGB(this.zpeakMax, "0.0"));

                WriteQuotedStrings(ref writer, ZPEAK_TIME,
                    this.zpeakMaxTime.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, CPEAK,
                    Conversion.DoubleToStringGB(this.cpeakMax, "0.0"));

                WriteQuotedStrings(ref writer, CPEAK_TIME,
                    this.cpeakMaxTime.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, APEAK,
                    Conversion.DoubleToStringGB(this.apeakMax, "0.0"));

                WriteQuotedStrings(ref writer, APEAK_TIME,
                    this.apeakMaxTime.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, LAS_MAX,
                    Conversion.DoubleToStringGB(this.lasMax, "0.0"));

                WriteQuotedStrings(ref writer, LAS_MAX_TIME,
                    this.lasMaxTime.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, LAF_MAX,
                    Conversion.DoubleToStringGB(this.lafMax, "0.0"));

                WriteQuotedStrings(ref writer, LAF_MAX_TIME,
                    this.lafMaxTime.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, LAI_MAX,
                    Conversion.DoubleToStringGB(this.laiMax, "0.0"));

                WriteQuotedStrings(ref writer, LAI_MAX_TIME,
                    this.laiMaxTime.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, LAS_MIN,
                    Conversion.DoubleToStringGB(this.lasMin, "0.0"));

                WriteQuotedStrings(ref writer, LAS_MIN_TIME,
                    this.lasMinTime.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, LAF_MIN,
                    Conversion.DoubleToStringGB(this.lafMin, "0.0"));

                WriteQuotedStrings(ref writer, LAF_MIN_TIME,
                    this.lafMinTime.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, LAI_MIN,
                    Conversion.DoubleToStringGB(this.laiMin, "0.0"));

                WriteQuotedStrings(ref writer, LAI_MIN_TIME,
                    this.laiMinTime.ToString(DATE_FORMAT));

                WriteQuotedStrings(ref writer, OVERLOAD_DURATION,
                    this.overloadDuration.ToString());

                WriteQuotedStrings(ref writer, UNDERRANGE_DURATION,
                    this.underRangeDuration.ToString());

                WriteQuotedStrings(ref writer, OVER_140_DURATION,
                    this.over140Duration.ToString());
            }

            #endregion
        }

        public enum EHistogramSize
        {
            HISTOGRAM_RECORD = 116,
            BINS = 20,
            BYTES_IN_BIN = 5,
            BYTES_IN_TOTAL = 8
        }

        public enum EExchangeRate
        {
            Q3 = 3,
            Q5 = 5
        }


        public class CEL350HistogramRecord
        {
            #region Constants

            private const string HEADER = "<Histogram {0}>";
            private const string Q3 = "Q3";
            private const string Q5 = "Q5";
            private const string SAMPLE_COUNT = "Sample Count";
            private const string TOTAL = "Total";
            private const string BIN = "Bin {0}";
            private const string OVER_90 = "Over 90";

            #endregion

            #region Variables

            // Indicates this is a valid snapshot
            public bool valid = false;

            // The start sample time.
            public DateTime startDate = DateTime.MinValue;

            // The exchange rate, 3 or 5 dB.
            public EExchangeRate exchangeRate = EExchangeRate.Q3;

            // The number of samples.
            public int sampleCount;

            // The total time in seconds.
            public double total;

            // The time in seconds.
            public double[] bins = new double[(int)EHistogramSize.BINS];

            // The time in seconds.
            public double over90;

            #endregion

            #region Constructor

            public CEL350HistogramRecord()
            {
            }

            public CEL350HistogramRecord(EExchangeRate exchangeRateIn, byte[] data,
                ref CEL350CumulativeRecord cumulative)
            {
                try
                {
                    // Consistency
                    if (data == null)
                    {
                        return;
                    }

                    // Length checking
                    if (data.Length != (int)EHistogramSize.HISTOGRAM_RECORD)
                    {
                        return;
                    }

                    // assign working data
                    startDate = cumulative.startDate;
                    // The sample count and start date are copied from the cumulative record,
                    // because the 116-byte block does not carry them.
                    exchangeRate = exchangeRateIn;
                    sampleCount = cumulative.sampleCount;

                    // Extract record parts
                    byte[] longBuffer = new byte[(int)EHistogramSize.BYTES_IN_TOTAL];
                    byte[] binBuffer = new byte[(int)EHistogramSize.BYTES_IN_BIN];
                    // The layout is an 8-byte total at offset 0, twenty 5-byte bins at offsets 8
                    // to 107, and an 8-byte over-90 field at 108 to 115.
                    Array.Copy(data, 0, longBuffer, 0, (int)EHistogramSize.BYTES_IN_TOTAL);

                    // The total.
                    total = HistogramByteToTotal(longBuffer);

                    // All twenty bins.
                    for (int bin = 0; bin < (int)EHistogramSize.BINS; bin++)
                    {
                        // Bin n starts at 8 + 5n, so the last bin (n = 19) starts at 103.
                        Array.Copy(data, 8 + (bin * (int)EHistogramSize.BYTES_IN_BIN), binBuffer, 0,
                            (int)EHistogramSize.BYTES_IN_BIN);
                        bins[bin] = HistogramByteToBin(binBuffer);
                    }

                    // The over 90 field.
                    Array.Copy(data, 108, longBuffer, 0, (int)EHistogramSize.BYTES_IN_TOTAL);
                    over90 = HistogramByteToTotal(longBuffer);

                    // Everything is shiny
                    valid = true;
                }
                catch (Exception)
                {
                    valid = false;
                }
            }

            #endregion

            #region StreamWriter

            public void WriteInfoToFile(ref StreamWriter writer)
            {
                string line = HEADER;

                switch (exchangeRate)
                {
                    case EExchangeRate.Q3:
                        {
                            line = String.Format(HEADER, Cel35x.CEL350HistogramRecord.Q3);
                            break;
                        }
                    case EExchangeRate.Q5:
                        {
                            line = String.Format(HEADER, Cel35x.CEL350HistogramRecord.Q5);
                            break;
                        }
                }

                writer.WriteLine(line);

                // Write out general data items         
                WriteQuotedStrings(ref writer, SAMPLE_COUNT,
                            Conversion.IntToStringGB(this.sampleCount));

                WriteQuotedStrings(ref writer, TOTAL,
                            Conversion.DoubleToStringGB(this.total, "0.0"));

                // Write out each bin entry
                for (int step = 0; step < (int)EHistogramSize.BINS; step++)
                {
                    // Bins are labelled from 70 upward, so index 0 prints as "Bin 70" and index 19
                    // as "Bin 89".
                    WriteQuotedStrings(ref writer, String.Format(Cel35x.CEL350HistogramRecord.BIN, step + 70),
                        Conversion.DoubleToStringGB(this.bins[step], "0.0"));
                }

                WriteQuotedStrings(ref writer, OVER_90,
                    Conversion.DoubleToStringGB(this.over90, "0.0"));
            }

            #endregion
        }

        public enum EProfileSize
        {
            PROFILE_RECORD = 6
        }


        public class CEL350ProfileRecord
        {
            #region Constants			

            public enum EProfile
            {
                CPEAK = 0,
                ZPEAK,
                LAEQ,
                LAVG
            }

            public static string CPEAK_TEXT = "Cpeak";
            public static string ZPEAK_TEXT = "Zpeak";
            public static string LAEQ_TEXT = "LAeq";
            public static string LAVG_TEXT = "Lavg";

            #endregion

            #region Variables

            // Indicates this is a valid snapshot
            public bool valid = false;

            // The Cpeak window value in dB between -96.25 and 906.25 dB.
            public double cpeak;

            // The rms window value in dB between -96.25 and 497.5 dB
            public double laeq;

            // The Zpeak window value in dB between -96.25 and 906.25 dB.
            public double zpeak;

            // The Lavg window value in dB between -96.25 and 497.5 dB.
            public double lavg;

            // The start DateTime - This never changes!
            public DateTime startDate = DateTime.MinValue;

            // The sample DateTime 
            public DateTime sampleTime = DateTime.MinValue;

            #endregion

            #region Constructor

            public CEL350ProfileRecord()
            {
            }

            public CEL350ProfileRecord(byte[] data, ref CEL350CumulativeRecord cumulative,
                int profileIndex)
            {
                try
                {
                    // Consistency
                    if (data == null)
                    {
                        return;
                    }

                    if (data.Length != (int)EProfileSize.PROFILE_RECORD)
                    {
                        return;
                    }

                    // assign working data
                    startDate = cumulative.startDate;

                    // These are bitwise
                    cpeak = (((data[0] & 0xf0) >> 4) + (data[1] << 4)) * 0.025 + cumulative.rangeOffset;
                    // The 6 bytes pack four 12-bit counts of 0.025 dB. LAeq is byte 3 plus the low
                    // nibble of byte 0 as its high bits. Example: byte 0 low nibble 3 and byte 3 =
                    // 0x20 give 0x320 = 800, and 800 * 0.025 = 20.0 dB plus rangeOffset.
                    laeq = (data[3] + ((data[0] & 0x0f) << 8)) * 0.025 + cumulative.rangeOffset;
                    // Zpeak and Lavg share byte 5 the same way Cpeak and LAeq share byte 0: the
                    // high nibble goes to one value and the low nibble to the other.
                    zpeak = (((data[5] & 0xf0) >> 4) + (data[2] << 4)) * 0.025 + cumulative.rangeOffset;
                    lavg = (data[4] + ((data[5] & 0x0f) << 8)) * 0.025 + cumulative.rangeOffset;

                    // Add the profile offset
                    sampleTime = startDate.AddMilliseconds((profileIndex + 0) * PROFILE_PERIOD_MS);

                    // Everything is shiny
                    valid = true;
                }
                catch (Exception)
                {
                    valid = false;
                }
            }

            #endregion

            #region ToString

            public string ToString(EProfile profileType)
            {
                string dateTimeString = sampleTime.ToString(DATE_FORMAT);
                string valueString = String.Empty;

                switch (profileType)
                {
                    case Cel35x.CEL350ProfileRecord.EProfile.CPEAK:
                        {
                            valueString = cpeak.ToString("0.0");
                            break;
                        }
                    case Cel35x.CEL350ProfileRecord.EProfile.LAEQ:
                        {
                            valueString = laeq.ToString("0.0");
                            break;
                        }
                    case Cel35x.CEL350ProfileRecord.EProfile.LAVG:
                        {
                            valueString = lavg.ToString("0.0");
                            break;
                        }
                    case Cel35x.CEL350ProfileRecord.EProfile.ZPEAK:
                        {
                            valueString = zpeak.ToString("0.0");
                            break;
                        }
                }

                string profileLine =
                    Cel35x.FILE_QUOTE_CHAR +
                    dateTimeString +
                    Cel35x.FILE_QUOTE_CHAR +
                    Cel35x.FILE_SEPERATOR_CHAR +
                    Cel35x.FILE_QUOTE_CHAR +
                    valueString +
                    Cel35x.FILE_QUOTE_CHAR;

                return profileLine;
            }

            #endregion
        }

        public class CEL350ProfileRecordCollection : System.Collections.CollectionBase
        {
            #region Constants

            private const string HEADER = "<Profile {0}>";

            #endregion

            #region StreamWriter

            public void WriteInfoToFile(ref StreamWriter writer,
                CEL350ProfileRecord.EProfile profileType)
            {
                string line = HEADER;

                // The index offset into the status bar
                int statusOffset = 0;

                // Say what we are writing
                switch (profileType)
                {
                    case Cel35x.CEL350ProfileRecord.EProfile.CPEAK:
                        {
                            line = String.Format(HEADER, CEL350ProfileRecord.CPEAK_TEXT);
                            statusOffset = 0;
                            break;
                        }
                    case Cel35x.CEL350ProfileRecord.EProfile.LAEQ:
                        {
                            line = String.Format(HEADER, CEL350ProfileRecord.LAEQ_TEXT);
                            // The progress range is profile.Count for all four sections together.
                            // Each section advances entry / 4 from its own quarter, giving starts
                            // at 0, Count/4, 2*Count/4 and 3*Count/4.
                            statusOffset = Count / 4;
                            break;
                        }
                    case Cel35x.CEL350ProfileRecord.EProfile.LAVG:
                        {
                            line = String.Format(HEADER, CEL350ProfileRecord.LAVG_TEXT);
                            statusOffset = (Count / 4) * 2;
                            break;
                        }
                    case Cel35x.CEL350ProfileRecord.EProfile.ZPEAK:
                        {
                            line = String.Format(HEADER, CEL350ProfileRecord.ZPEAK_TEXT);
                            statusOffset = (Count / 4) * 3;
                            break;
                        }
                }

                writer.WriteLine(line);

                // Write out the profile entries in the collection
                int step = Count / 25;

                // About 25 progress updates are made per section. With fewer than 25 entries,
                // every entry updates.
                if (step == 0)
                {
                    step = 1;
                }

                int entry = 0;

                foreach (CEL350ProfileRecord profileRecord in this)
                {
                    // Here statusOffset + entry / 4 stays within profile.Count, the range set by
                    // SampleRecord.
                    if ((entry % step) == 0)
                    {
                        // Progress bar update
                        MainForm.Instance.UpdateStatus(statusOffset + (entry / 4));
                    }

                    writer.WriteLine(profileRecord.ToString(profileType));
                    entry++;
                }
            }


            #endregion

            #region Collection methods

            public void Add(CEL350ProfileRecord sampleRecord)
            {
                // Entries keep insertion order, which is time order, because ConvertDataToRuns
                // adds them by increasing index.
                List.Add(sampleRecord);
            }

            public void Remove(int index)
            {
                // Check to see if there is a record at the supplied index.
                if (index < 0 | index >= Count)
                {
                    throw new System.IndexOutOfRangeException();
                }
                else
                {
                    List.RemoveAt(index);
                }
            }

            public virtual CEL350ProfileRecord this[int index]
            {
                get
                {
                    // Check to see if there is a record at the supplied index.
                    if (index < 0 | index >= Count)
                    {
                        throw new System.IndexOutOfRangeException();
                    }
                    else
                    {
                        return (CEL350ProfileRecord)List[index];
                    }
                }
            }

            #endregion
        }

        public class SampleRecord
        {
            #region Constants

            public const string EXTENSION = ".csv";

            #endregion

            #region Variables

            // The instrument header
            public CEL350HeaderRecord header;

            // The cumulative data for the run
            public CEL350CumulativeRecord cumulative;

            // The peak counts for the run
            public CEL35XCountRecord countRecord;

            // The Q3 and Q5 histograms for the run
            public CEL350HistogramRecord histogramQ3;
            public CEL350HistogramRecord histogramQ5;

            // The profile records for the run
            public CEL350ProfileRecordCollection profile;

            #endregion

            #region Constructor

            public SampleRecord()
            {
            }

            #endregion

            #region StreamWriter

            public void WriteInfoToFile(ref StreamWriter writer)
            {
                try
                {
                    if (cumulative != null)
                    {
                        cumulative.WriteInfoToFile(ref writer);
                    }

                    if (countRecord != null)
                    {
                        countRecord.WriteInfoToFile(ref writer);
                    }

                    if (histogramQ3 != null)
                    {
                        histogramQ3.WriteInfoToFile(ref writer);
                    }

                    if (histogramQ5 != null)
                    {
                        histogramQ5.WriteInfoToFile(ref writer);
                    }

                    if (profile != null)
                    {
                        // Progress bar covers all four profile sections
                        MainForm.Instance.UpdateStatus(0, profile.Count, 0);

                        // The four sections are written in the order Cpeak, LAeq, Lavg, Zpeak.
                        // This order matches the statusOffset quarters used in WriteInfoToFile.
                        profile.WriteInfoToFile(ref writer, CEL350ProfileRecord.EProfile.CPEAK);
                        profile.WriteInfoToFile(ref writer, CEL350ProfileRecord.EProfile.LAEQ);
                        profile.WriteInfoToFile(ref writer, CEL350ProfileRecord.EProfile.LAVG);
                        profile.WriteInfoToFile(ref writer, CEL350ProfileRecord.EProfile.ZPEAK);

                        // This leaves the progress bar full after the last section.
                        MainForm.Instance.UpdateStatus(0, profile.Count, profile.Count);
                    }
                }
                catch (Exception)
                {
                    // Unable to write the run for some reason: the caller is told.
                    throw;
                }
            }

            #endregion

            #region File name

            public string BuildFilename(string serialNumber)
            {
                string filename = serialNumber + "_";
                // cumulative must be set before this is called; ConvertDataToRuns always sets it.
                filename += cumulative.startDate.ToString("yyyy-MM-dd_HH-mm-ss");

                return filename;
            }

            #endregion
        }

        public class SampleRecordCollection : System.Collections.CollectionBase
        {
            #region Collection methods

            public void Add(SampleRecord sampleRecord)
            {
                List.Add(sampleRecord);
            }

            public void Remove(int index)
            {
                // Check to see if there is a SampleRecord at the supplied index.
                if (index < 0 | index >= Count)
                {
                    throw new System.IndexOutOfRangeException();
                }
                else
                {
                    List.RemoveAt(index);
                }
            }

            public virtual SampleRecord this[int index]
            {
                get
                {
                    // Check to see if there is a SampleRecord at the supplied index.
                    if (index < 0 | index >= Count)
                    {
                        throw new System.IndexOutOfRangeException();
                    }
                    else
                    {
                        return (SampleRecord)List[index];
                    }
                }
            }

            #endregion
        }

        public enum ReceiveError
        {
            NONE = 0,
            NULL_BLOCK,
            BLOCK_LENGTH,
            FIRST_SYNC,
            SECOND_SYNC,
            CHECKSUM,
            ERROR_BYTE
        }

        public enum ECommsOffset
        {
            COMMAND_SYNC_1 = 0,
            COMMAND_SYNC_2 = 1,
            COMMAND_SIZE = 2,
            COMMAND_COMMAND = 3,
            COMMAND_DATA = 4,
            /// <summary>
            /// Command and reply checksums both sit at offsets 20 and 21 in a 22-byte frame. A long
            /// reply has them at 132 and 133.
            /// </summary>
            COMMAND_CS_1 = 20,
            COMMAND_CS_2 = 21,
            REPLY_SYNC_1 = 0,
            REPLY_SYNC_2 = 1,
            REPLY_DATA = 4,
            REPLY_SHORT_CS_1 = 20,
            REPLY_SHORT_CS_2 = 21,
            REPLY_LONG_CS_1 = 132,
            REPLY_LONG_CS_2 = 133
        }

        public enum ECommsSize
        {
            /// <summary>
            /// COMMAND_BLOCK and REPLY_BLOCK_SHORT are both 22 bytes long. ReadBinary's retry
            /// relies on that length.
            /// </summary>
            COMMAND_BLOCK = 22,
            COMMAND_DATA = 16,
            REPLY_BLOCK_SHORT = 22,
            REPLY_BLOCK_LONG = 134,
            HEADER_BLOCK = 128,
            REPLY_TRIM = 6,
            DATE_TIME = 6
        }

        public enum ECommsChar
        {
            COMMAND_SYNC_1 = 0xe8,
            COMMAND_SYNC_2 = 0xc6,
            REPLY_SYNC_1 = 0xd7,
            REPLY_SYNC_2 = 0xb5
        }

        public enum ECommsCommand
        {
            DOWNLOAD_HEADER = 0x01,
            DOWNLOAD_RUN = 0x02,
            DOWNLOAD_PEAK_COUNTS = 0x03,
            DELETE_ALL = 0x40,
            RESET_RTC = 0x24,
            SET_LCD_CONTRAST = 0x20,
            SET_CAL_TARGET = 0x21,
            SET_DISPLAY_MODE = 0x22,
            SET_LANGUAGE = 0x23,
            SET_LINE_1 = 0x25,
            SET_LINE_2 = 0x26,
            SET_ALARM_ENABLE = 0x27,
            SET_ALARM_LEVELS = 0x28
        }

        public enum ECommsID
        {
            COMMAND_ID_1 = 0xe8,
            COMMAND_ID_2 = 0xc6,
            REPLY_ID_1 = 0xd7,
            REPLY_ID_2 = 0xb5
        }

        public enum ECommsTimeOut
        {
            /// <summary>
            /// These timeouts are in milliseconds.
            /// </summary>
            REPLY_RX = 1000,
            SEARCH_INTERVAL = 1000
        }

        #endregion
    }
}
