/*
 * Talks to a USB HID instrument through text commands, identifies it by serial number and model,
 * and downloads its stored runs. SearchForInstrument skips detection while the named mutex is held
 * elsewhere, opens the HID when needed, and reports whether the same unit, a different unit or no
 * permitted unit is attached. DownloadInstrument reads the run count, then fetches each run line
 * by line into a RunRecord temp file, turning profile lines into timestamped rows.
 * WriteInfoToDrive copies the temp files into .csv files named after lastFoundSerialNumber, so a
 * search must come first. SendCommand carries every exchange and drops malformed replies and
 * replies whose checksum does not match.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using System.Threading;
using System.Globalization;
using System.IO;
using System.Drawing;
using FenveNor;
using FenveNor.InstrumentModel;
using FenveNor.UsbModel;
using FenveNor.ConversionModel;
using FenveNor.IniFileModel;
using FenveNor.ResourceModel;


namespace FenveNor.InstrumentModel.Cel24xModel {
    public class Cel24x : Instrument {
		#region Data members
        /// <summary>
        /// ExtractReplyText reads replies framed by these markers. The value lies between the first
        /// ( and the last ), and any text between that ) and the last &gt; is a hex checksum.
        /// </summary>
        public const string COMMAND_START = "<";
		public const string COMMAND_END = ">";
		public const string VALUE_START = "(";
		public const string VALUE_END = ")";
		public const string DEFAULT_PORT = "COM1";
		public const string COMMAND_TERMINATION = ")\r";
		public const string READ_SERIAL_COMMAND = "<SERIAL(?)>";
		public const string GDATA_COMMAND = "gdata(";
		public const string READ_MODEL_COMMAND = "<MODEL(?)>";
		public const string READ_RUN_COUNT_COMMAND = "<GETRUNS(?)>";
		/// <summary>
		/// DownloadInstrument fills in a 1-based run number, so the first run is &lt;GETRUN(1)&gt;.
		/// The reply is that run's line count, and each following READ_NEXT_LINE_COMMAND returns
		/// the run's next line.
		/// </summary>
		public const string READ_RUN_COMMAND = "<GETRUN({0})>";
		public const string READ_NEXT_LINE_COMMAND = "<GETNEXTLINE(?)>";
		public const string REPLY_OK = "OK";
		public const string REPLY_ERR = "ERR";
		public const string COMMAND_OPEN_BRACKET = "(";
		public const string COMMAND_CLOSE_BRACKET = ")";
		public const string COMMAND_DELIMITER = ",";

		public const int MAX_PACKET_SIZE = 69;

		public const byte SYNC_BYTE = 0x54;
		public const byte ACK_BYTE = 0x01;
		public const byte ACK_RESPONSE_BYTE = 0x02;
		public const byte NACK_RESPONSE_BYTE = 0x03;

		public const char FILE_QUOTE_CHAR = '"';
		public const char FILE_SEPERATOR_CHAR = ',';
		public const char HEADER_END_CHAR = '>';
		public const string FILE_VERSION = "Version";
		public static string DEFAULT_DATE_TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

		/// <summary>
		/// IsPermittedModel compares against these names without regard to case. Any other model
		/// makes detection report FOUND_NO.
		/// </summary>
		public static string[] PERMITTED_MODELS = {
			"CEL-242",
			"CEL-246",
			"816-2",
			"816-4"
		};

		public static int NON_PROFILE_TEXT_LINES = 16;
		public static int PROFILE_POINTS_PER_LINE = 3;

		/// <summary>
		/// Lookup table for CalculateCRC, indexed by one byte. Entries above 0x7fff are stored as
		/// negative shorts and read back as ushort with the same bits.
		/// </summary>
		private static short[] crcTable = {
			0x0000, 0x1021, 0x2042, 0x3063, 0x4084, 0x50a5, 0x60c6, 0x70e7,
			unchecked((short)0x8108), unchecked((short)0x9129), unchecked((short)0xa14a), unchecked((short)0xb16b), unchecked((short)0xc18c), unchecked((short)0xd1ad), unchecked((short)0xe1ce), unchecked((short)0xf1ef),
			0x1231, 0x0210, 0x3273, 0x2252, 0x52b5, 0x4294, 0x72f7, 0x62d6,
			unchecked((short)0x9339), unchecked((short)0x8318), unchecked((short)0xb37b), unchecked((short)0xa35a), unchecked((short)0xd3bd), unchecked((short)0xc39c), unchecked((short)0xf3ff), unchecked((short)0xe3de),
			0x2462, 0x3443, 0x0420, 0x1401, 0x64e6, 0x74c7, 0x44a4, 0x5485,
			unchecked((short)0xa56a), unchecked((short)0xb54b), unchecked((short)0x8528), unchecked((short)0x9509), unchecked((short)0xe5ee), unchecked((short)0xf5cf), unchecked((short)0xc5ac), unchecked((short)0xd58d),
			0x3653, 0x2672, 0x1611, 0x0630, 0x76d7, 0x66f6, 0x5695, 0x46b4,
			unchecked((short)0xb75b), unchecked((short)0xa77a), unchecked((short)0x9719), unchecked((short)0x8738), unchecked((short)0xf7df), unchecked((short)0xe7fe), unchecked((short)0xd79d), unchecked((short)0xc7bc),
			0x48c4, 0x58e5, 0x6886, 0x78a7, 0x0840, 0x1861, 0x2802, 0x3823,
			unchecked((short)0xc9cc), unchecked((short)0xd9ed), unchecked((short)0xe98e), unchecked((short)0xf9af), unchecked((short)0x8948), unchecked((short)0x9969), unchecked((short)0xa90a), unchecked((short)0xb92b),
			0x5af5, 0x4ad4, 0x7ab7, 0x6a96, 0x1a71, 0x0a50, 0x3a33, 0x2a12,
			unchecked((short)0xdbfd), unchecked((short)0xcbdc), unchecked((short)0xfbbf), unchecked((short)0xeb9e), unchecked((short)0x9b79), unchecked((short)0x8b58), unchecked((short)0xbb3b), unchecked((short)0xab1a),
			0x6ca6, 0x7c87, 0x4ce4, 0x5cc5, 0x2c22, 0x3c03, 0x0c60, 0x1c41,
			unchecked((short)0xedae), unchecked((short)0xfd8f), unchecked((short)0xcdec), unchecked((short)0xddcd), unchecked((short)0xad2a), unchecked((short)0xbd0b), unchecked((short)0x8d68), unchecked((short)0x9d49),
			0x7e97, 0x6eb6, 0x5ed5, 0x4ef4, 0x3e13, 0x2e32, 0x1e51, 0x0e70,
			unchecked((short)0xff9f), unchecked((short)0xefbe), unchecked((short)0xdfdd), unchecked((short)0xcffc), unchecked((short)0xbf1b), unchecked((short)0xaf3a), unchecked((short)0x9f59), unchecked((short)0x8f78),
			unchecked((short)0x9188), unchecked((short)0x81a9), unchecked((short)0xb1ca), unchecked((short)0xa1eb), unchecked((short)0xd10c), unchecked((short)0xc12d), unchecked((short)0xf14e), unchecked((short)0xe16f),
			0x1080, 0x00a1, 0x30c2, 0x20e3, 0x5004, 0x4025, 0x7046, 0x6067,
			unchecked((short)0x83b9), unchecked((short)0x9398), unchecked((short)0xa3fb), unchecked((short)0xb3da), unchecked((short)0xc33d), unchecked((short)0xd31c), unchecked((short)0xe37f), unchecked((short)0xf35e),
			0x02b1, 0x1290, 0x22f3, 0x32d2, 0x4235, 0x5214, 0x6277, 0x7256,
			unchecked((short)0xb5ea), unchecked((short)0xa5cb), unchecked((short)0x95a8), unchecked((short)0x8589), unchecked((short)0xf56e), unchecked((short)0xe54f), unchecked((short)0xd52c), unchecked((short)0xc50d),
			0x34e2, 0x24c3, 0x14a0, 0x0481, 0x7466, 0x6447, 0x5424, 0x4405,
			unchecked((short)0xa7db), unchecked((short)0xb7fa), unchecked((short)0x8799), unchecked((short)0x97b8), unchecked((short)0xe75f), unchecked((short)0xf77e), unchecked((short)0xc71d), unchecked((short)0xd73c),
			0x26d3, 0x36f2, 0x0691, 0x16b0, 0x6657, 0x7676, 0x4615, 0x5634,
			unchecked((short)0xd94c), unchecked((short)0xc96d), unchecked((short)0xf90e), unchecked((short)0xe92f), unchecked((short)0x99c8), unchecked((short)0x89e9), unchecked((short)0xb98a), unchecked((short)0xa9ab),
			0x5844, 0x4865, 0x7806, 0x6827, 0x18c0, 0x08e1, 0x3882, 0x28a3,
			unchecked((short)0xcb7d), unchecked((short)0xdb5c), unchecked((short)0xeb3f), unchecked((short)0xfb1e), unchecked((short)0x8bf9), unchecked((short)0x9bd8), unchecked((short)0xabbb), unchecked((short)0xbb9a),
			0x4a75, 0x5a54, 0x6a37, 0x7a16, 0x0af1, 0x1ad0, 0x2ab3, 0x3a92,
			unchecked((short)0xfd2e), unchecked((short)0xed0f), unchecked((short)0xdd6c), unchecked((short)0xcd4d), unchecked((short)0xbdaa), unchecked((short)0xad8b), unchecked((short)0x9de8), unchecked((short)0x8dc9),
			0x7c26, 0x6c07, 0x5c64, 0x4c45, 0x3ca2, 0x2c83, 0x1ce0, 0x0cc1,
			unchecked((short)0xef1f), unchecked((short)0xff3e), unchecked((short)0xcf5d), unchecked((short)0xdf7c), unchecked((short)0xaf9b), unchecked((short)0xbfba), unchecked((short)0x8fd9), unchecked((short)0x9ff8),
			0x6e17, 0x7e36, 0x4e55, 0x5e74, 0x2e93, 0x3eb2, 0x0ed1, 0x1ef0,
		};

		/// <summary>
		/// Set when IsDB24Loaded last found the mutex held, so that SearchForInstrument resets the
		/// status text once, on the first search after the mutex is free.
		/// </summary>
		private bool dB24WasLoaded;
		/// <summary>
		/// Model from the last search that found a new serial number. InstrumentName shows it in
		/// place of the base name.
		/// </summary>
		protected string lastFoundModel;
		/// <summary>
		/// HID link shared by detection, SendCommand and Close. Its hidDetected flag decides
		/// whether a search calls LocateHid and whether SendCommand sends at all.
		/// </summary>
		protected Hid hid = new Hid();
		protected RunRecordCollection runs = new RunRecordCollection();

        #endregion Data members

		#region Constructors
		/// <summary>
		/// Reads the search flag from the ini file, defaulting to true, and sets hid.vid and
		/// hid.pid on the hid object that LocateHid passes to MainForm.Instance.LocateHid.
		/// </summary>
		public Cel24x() : base() {
            instrumentName = Strings.SRCel24x.Cel24x;
            activeInSearch = IniFile.ReadBool(IniFile.CEL_24X, IniFile.ACTIVE_IN_SEARCH, true);
            hid.vid = 0x1771;
            hid.pid = 0x0F14;
		}
        #endregion Constructors


		#region Properties
		/// <summary>
		/// Creates or opens the named mutex and tries to take it without waiting. If the wait
		/// succeeds, the property is false. If the mutex is held elsewhere, dB24WasLoaded is set
		/// and the property is true.
		/// </summary>
		public bool IsDB24Loaded {
			get {
				using (Mutex m = new Mutex(true, "33686991-d252-4328-80ba-78f58085cb94")) {
					if (m.WaitOne(0, false)) {
						return false;
					}
				}
				dB24WasLoaded = true;
				return true;
			}
		}
		public bool LocateHid() {
			return MainForm.Instance.LocateHid(hid);
		}
        /// <summary>
        /// Case-insensitive match against PERMITTED_MODELS. A null model matches nothing, because
        /// string.Compare orders null before any string, so the method returns false.
        /// </summary>
        protected override bool IsPermittedModel(string model) {
			foreach (string m in PERMITTED_MODELS) {
				if (string.Compare(model, m, true) == 0) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Clears hidDetected so that the next search calls LocateHid again. Each handle that is
		/// not -1 is closed and reset to -1, so a second Close closes nothing twice.
		/// </summary>
		public override void Close() {
            hid.hidDetected = false;
			if (hid.hidReadHandle != -1) {
				FileIOApiDeclarations.CloseHandle(hid.hidReadHandle);
                hid.hidReadHandle = -1;
			}
			if (hid.hidWriteHandle != -1) {
				FileIOApiDeclarations.CloseHandle(hid.hidWriteHandle);
                hid.hidWriteHandle = -1;
			}
			if (hid.hidHandle != -1) {
				FileIOApiDeclarations.CloseHandle(hid.hidHandle);
                hid.hidHandle = -1;
			}
		}

		public override string InstrumentName {
			get {
				if (lastFoundModel != null) {
					return lastFoundModel;
				}
				return base.InstrumentName;
			}
		}
		protected override Icon InstrumentIcon {
			get {
				return Resource.GetIcon("Icons.Cel24X.ico");
			}
		}
		#endregion Properties

		#region Detection
		/// <summary>
		/// Checks run in order. If the mutex is held, the result is FOUND_NO with a status message,
		/// and the last detection is kept. Otherwise the HID is located if needed, then the serial
		/// number and model are read. A valid serial with a permitted model gives FOUND_DIFFERENT,
		/// recording both, when the serial differs from lastFoundSerialNumber, and FOUND_SAME
		/// otherwise. Every other case calls ScrapLastDetection and gives FOUND_NO.
		/// </summary>
		protected override EDetection SearchForInstrument() {
			EDetection result;
			if (IsDB24Loaded) {
				MainForm.Instance.UpdateStatus(FullTitle, Strings.SRGeneral.DB24Running, null, -1, -1, -1, MainForm.EProgressShow.HIDE);
				result = EDetection.FOUND_NO;
			} else {
				// The flag is cleared here, so only the first search after the mutex is freed
				// resets the status text.
				if (dB24WasLoaded) {
					MainForm.Instance.UpdateStatus(Application.ProductName, Strings.SRGeneral.Waiting, null, -1, -1, -1, MainForm.EProgressShow.HIDE);
					dB24WasLoaded = false;
				}
				if (!hid.hidDetected) {
					this.LocateHid();
				}
				if (hid.hidDetected) {
					string serialNumber = ReadSerialNumber();
					if (serialNumber != null) {
						string model = ReadModel();
						if (IsPermittedModel(model)) {
							if (serialNumber != lastFoundSerialNumber) {
								lastFoundSerialNumber = serialNumber;
								lastFoundModel = model;
								result = EDetection.FOUND_DIFFERENT;
							} else {
								result = EDetection.FOUND_SAME;
							}
						} else {
                            ScrapLastDetection();
							result = EDetection.FOUND_NO;
						}
					} else {
                        ScrapLastDetection();
						result = EDetection.FOUND_NO;
					}
				} else {
                    ScrapLastDetection();
					result = EDetection.FOUND_NO;
				}
			}
			return result;
		}
        #endregion Detection

		#region Download
		/// <summary>
		/// Downloads every run into temp files and writes them out, then checks the run count and
		/// that the serial number did not change. A missing or unparsable reply returns
		/// BAD_COMMUNICATIONS at once. Runs already read stay in runs until the next ClearRunData
		/// deletes their temp files. Any exception, including a write failure rethrown by
		/// WriteInfoToDrive, gives UNRESOLVED_ERROR.
		/// </summary>
		protected override EDownloadResult DownloadInstrument() {
			string command;
			string response;
			int numRuns;
			int numLines;
			int bytesRead = 0;
            int lineCount;
			try {
				if (hid.hidDetected) {
					lastStartSerialNumber = ReadSerialNumber();
					ClearRunData();
                    //get # of runs
                    response = SendCommand(READ_RUN_COUNT_COMMAND, false);
                    if (response == null) return EDownloadResult.BAD_COMMUNICATIONS;
                    if (!Int32.TryParse(response, out numRuns)) return EDownloadResult.BAD_COMMUNICATIONS;
                    // An instrument with no runs is reported as empty rather than as a
                    // communication error.
                    if (numRuns == 0) return EDownloadResult.INSTRUMENT_EMPTY;
					for (int runIndex = 0; runIndex < numRuns; runIndex++) {
                        lineCount = 0;
                        MainForm.Instance.UpdateStatus(FullTitle, Strings.SRGeneral.DownloadRunXOfY(runIndex + 1, numRuns));
                        // get number of lines left for this run
                        command = string.Format(READ_RUN_COMMAND, runIndex + 1);
						response = SendCommand(command, false);
                        if (response == null) return EDownloadResult.BAD_COMMUNICATIONS;
                        if (!Int32.TryParse(response, out numLines)) return EDownloadResult.BAD_COMMUNICATIONS;
                        if (numLines == 0) return EDownloadResult.BAD_COMMUNICATIONS; // this should not be zero at this point
                        RunRecord runRecord = new RunRecord();
						int maxLines = (((numLines - NON_PROFILE_TEXT_LINES) * PROFILE_POINTS_PER_LINE) + NON_PROFILE_TEXT_LINES);
						if (maxLines < NON_PROFILE_TEXT_LINES) maxLines = NON_PROFILE_TEXT_LINES; // if profile is zero lengh
						// Start and interval come from the first lines that carry them and are
						// needed to date profile rows. Until they are found, startTime stays at
						// its default and interval stays 1.
						bool needsStart = true;
						bool needsInterval = true;
						bool isProfile = false;
						bool lineIsProfile = false;
						MainForm.Instance.UpdateStatus(0, numLines, 0, MainForm.EProgressShow.SHOW);
						// Progress moves about once per percent. With 450 lines the step is 4, so
						// every fourth line updates. With under 100 lines the step is 0, and only
						// the update at the end of the run is shown.
						int progressUpdateMod = numLines / 100;
                        for (int lineIndex = 0; lineIndex < numLines; lineIndex++) {
                            response = SendCommand(READ_NEXT_LINE_COMMAND, false);
                            if (response == null) {
                                runRecord.DeleteTempFile();
                                return EDownloadResult.BAD_COMMUNICATIONS;
                            }
                            if (progressUpdateMod > 0 && (lineIndex % progressUpdateMod) == 0) {
								MainForm.Instance.UpdateStatus(-1, -1, lineIndex);
							}
							// A line that follows one starting with <Profile begins profile data,
							// and lines stay profile lines until one starts with <. For the lines
							// <Profile, 1,20, 2,21, <End>, only the two middle lines are profile
							// lines.
							if (response.StartsWith(COMMAND_START)) {
								lineIsProfile = false;
							}
							if (isProfile) {
								lineIsProfile = true;
							}
							if (response.StartsWith("<Profile")) {
								isProfile = true;
							} else {
								isProfile = false;
							}
							// While start or interval is missing, each line is split on commas and
							// its first two fields are unquoted as a name and a value. A Start
							// value that parses as a date sets startTime. A name beginning with
							// Interval and an integer value sets interval.
							if (needsStart | needsInterval) {
								string[] fields = response.Split(',');
								if (fields.Length >= 2) {
									string name = Conversion.UnQuoteString(fields[0]);
									string value = Conversion.UnQuoteString(fields[1]);
									if (name == "Start") {
										DateTime time;
										if (DateTime.TryParse(value, out time)) {
											runRecord.startTime = time;
											needsStart = false;
										}
									}
									if (name.StartsWith("Interval")) {
										int i;
										if (int.TryParse(value, out i)) {
											runRecord.interval = i;
											needsInterval = false;
										}
									}
								}
							}
							// One response can hold several records joined by &. Each record
							// becomes its own temp-file line and is counted.
							string[] records = response.Split('&');
							foreach (string line in records) {
								// The first field of a profile record is a count of intervals. It
								// is replaced by a quoted timestamp of startTime plus count times
								// interval seconds, so count 5 with interval 10 gives startTime
								// plus 50 seconds. Records whose first field is not an integer are
								// dropped and not counted.
								if (lineIsProfile) {
									string[] recordFields = line.Split(',');
									string countStr = Conversion.UnQuoteString(recordFields[0]);
									int count;
									if (Int32.TryParse(countStr, out count)) {
										string newLine = Conversion.QuoteString(runRecord.startTime.AddSeconds(count * runRecord.interval).ToString(DEFAULT_DATE_TIME_FORMAT));
										newLine += ',' + string.Join(",", recordFields, 1, recordFields.Length - 1);
										runRecord.WriteLineToTempFile(newLine);
										lineCount++;
									}
								} else {
									runRecord.WriteLineToTempFile(line);
									lineCount++;
								}
							}
							bytesRead += response.Length;
						}
						// Closing here flushes the temp file before WriteInfoToDrive reads it
						// back. lineCount scales the progress shown during that copy.
						runRecord.CloseTempFile();
						runRecord.lineCount = lineCount;
						runs.Add(runRecord);
						MainForm.Instance.UpdateStatus(-1, -1, numLines);
					}
					// Files are written before the counts and the serial are checked, so a
					// DOWNLOAD_INCOMPLETE or INSTRUMENT_CHANGED result still leaves the .csv files
					// in place. ClearRunData then deletes the temp files.
					WriteInfoToDrive();
                    lastDownloadRunCount = numRuns;
                    lastDownloadRecoveredCount = runs.Count;
					ClearRunData();
					if (lastDownloadRecoveredCount != lastDownloadRunCount) {
						return EDownloadResult.DOWNLOAD_INCOMPLETE;
                    }
                    lastEndSerialNumber = ReadSerialNumber();
					if (lastStartSerialNumber != lastEndSerialNumber) {
						return EDownloadResult.INSTRUMENT_CHANGED;
					}
				}
			} catch (Exception) {
				return EDownloadResult.UNRESOLVED_ERROR;
			}
            return EDownloadResult.OK;
		}
		/// <summary>
		/// Writes one .csv per run into virtualFolder, replacing any file of the same name, and
		/// does nothing when virtualFolder is null. The name is the last found serial number, an
		/// underscore and the run start as yyyy-MM-dd_HH-mm-ss.
		/// </summary>
		public override void WriteInfoToDrive() {
			if (virtualFolder == null) return;
            int runRecordIndex = 0;
			foreach (RunRecord runRecord in runs) {
                MainForm.Instance.UpdateStatus(null, Strings.SRGeneral.WriteRunXOfY(runRecordIndex + 1, runs.Count), (Icon)null);
                string filename = virtualFolder + Path.DirectorySeparatorChar + runRecord.BuildFilename(lastFoundSerialNumber) + RunRecord.EXTENSION;
				MainForm.Instance.UpdateStatus(0, runRecord.lineCount, 0);
				StreamWriter writer = null;
				try {
					writer = new StreamWriter(filename, false);
					runRecord.WriteInfoToFile(ref writer);
					writer.Flush();
					writer.Close();
					writer = null;
				} catch (Exception) {
					// A run that cannot be written fails the download.
					if (writer != null) writer.Close();
					throw;
				}
                runRecordIndex++;
            }
		}
		/// <summary>
		/// Clearing the collection runs RunRecordCollection.OnClear, which deletes each run's temp
		/// file.
		/// </summary>
		public override void ClearRunData() {
            runs.Clear();
		}
        #endregion Download

		#region Communication
        /// <summary>
        /// Takes the value from a reply and checks the checksum when one is present. The character
        /// codes from index 0 through the closing ) are summed, and the low byte must equal the hex
        /// text between ) and &gt;. For &lt;A(1)FF&gt;, 60+65+40+49+41 is 255, which is 0xFF, so
        /// the value 1 is accepted; &lt;A(1)&gt; is accepted without a check. A null input, missing
        /// or misordered markers, or bad hex return false, though outText may already hold the
        /// value.
        /// </summary>
        public bool ExtractReplyText(string inText, out string outText) {
            outText = string.Empty;
            if (inText == null) return false;
            try {
                int cmdStart = inText.IndexOf(COMMAND_START);
                int cmdEnd = inText.LastIndexOf(COMMAND_END);
                int valueStart = inText.IndexOf(VALUE_START);
                int valueEnd = inText.LastIndexOf(VALUE_END);
                if (cmdStart < 0 | cmdEnd < 0 | valueStart < 0 | valueEnd < 0) return false; // return false if input does not seem like a reply
                if (cmdStart > cmdEnd | valueStart > valueEnd | cmdStart > valueStart | valueEnd > cmdEnd) return false; // return false if commands are not well formed
                outText = inText.Substring(valueStart + 1, valueEnd - valueStart - 1);
                string sum = inText.Substring(valueEnd + 1, cmdEnd - valueEnd - 1);
                if (sum.Length > 0) {
                    int add = 0;
                    for (int i = 0; i <= valueEnd; i++) {
                        add += Convert.ToInt32(inText[i]);
                    }
                    add &= 0xff;
                    int rplyAdd = int.Parse(sum, System.Globalization.NumberStyles.HexNumber);
                    if ((add - rplyAdd) != 0) return false;
                }
            } catch (Exception) {
                return false;
            }
            return true;
        }

		public string SendCommand(string command) {
			return SendCommand(command, true, true);
		}

		public string SendCommand(string command, bool testForHid) {
			return SendCommand(command, testForHid, true);
		}
		/// <summary>
		/// Returns the reply value, or the raw reply when extract is false. It returns null when
		/// testForHid is set and no HID is detected, when no reply arrives, when extraction fails,
		/// or when anything throws. The two shorter overloads extract the value.
		/// </summary>
		public string SendCommand(string command, bool testForHid, bool extract) {
            string result = null;
            try {
                if (testForHid & !hid.hidDetected) return result;
                string buildCommand = BuildCommand(command);
                byte[] sendBytes = Conversion.StringToByteArray(buildCommand);
                byte[] recieveBytes = hid.SwapReports(sendBytes);
                if (recieveBytes != null) {
                    result = Conversion.ByteArrayToString(recieveBytes);
                    if (extract) {
                        if (!this.ExtractReplyText(result, out result)) {
                            // A malformed reply, or one whose sum does not match, is no reply.
                            result = null;
                        }
                    }
                }
            } catch (Exception) { 
                result = null;
            }
            return result;
		}
		/// <summary>
		/// Accepts only a seven-character reply. Anything else, like a missing reply, yields null,
		/// which detection treats as no instrument.
		/// </summary>
		private string ReadSerialNumber() {
			string response = SendCommand(READ_SERIAL_COMMAND);
            if (response != null && response.Length != 7) response = null;
			return response;
		}
        protected override string ReadModel() {
			string response = SendCommand(READ_MODEL_COMMAND);
			return response;
        }

		private string BuildCommand(string command) {
			return command;
        }
        
        /// <summary>
        /// Maps a length to a block size: up to 8 stays as it is, 9 to 15 gives 16, 16 to 32 gives
        /// 32, and anything larger gives 64.
        /// </summary>
        private byte CalcBlockSizeMin(int length) {
			byte result;
			if (length <= 8) {
				result = (byte)(length);
			} else if (length < 16) {
				result = 16;
			} else if (length <= 32) {
				result = 32;
			} else {
				result = 64;
			}
			return result;
		}
		/// <summary>
		/// Maps a length to the code that CalcBufferBlockSize decodes. Lengths 1 to 8 are their own
		/// code, 9 to 16 give 9, 17 to 32 give 10, and larger lengths give 11. For example, length
		/// 20 gives code 10, which decodes to 32.
		/// </summary>
		private byte CalcBlockSizeCode(int length) {
            byte result;
			if (length <= 8) {
				result = (byte)length;
			} else if (length <= 16) {
				result = 9;
			} else if (length <= 32) {
				result = 10;
			} else {
				result = 11;
			}
			return result;
        }
        /// <summary>
        /// Only the low four bits count. Codes 0 to 8 are byte counts, 9 is 16, 10 is 32, and 11 to
        /// 15 are 64, so 0x3A decodes as 10 and gives 32.
        /// </summary>
        private int CalcBufferBlockSize(byte blockSizeCode) {
			blockSizeCode &= 0x0F;
            int result;
			if (blockSizeCode <= 8) {
				result = blockSizeCode;
			} else if (blockSizeCode == 9) {
				result = 16;
			} else if (blockSizeCode == 10) {
				result = 32;
			} else {
				result = 64;
			}
			return result;
        }
        /// <summary>
        /// Byte 2 holds the size code, the data starts at byte 3, and a big-endian CRC follows the
        /// data. The CRC covers bytes 1 through size+2. With code 4 the buffer needs 9 bytes, the
        /// CRC covers bytes 1 to 6, and it is read from bytes 7 and 8.
        /// </summary>
        private bool CheckBlock(ref byte[] buffer) {
            if (buffer == null) return false;
            if (buffer.Length < 3) return false;
            int size = CalcBufferBlockSize(buffer[2]);
            if (buffer.Length < size + 5) return false;
            ushort crcCalc = CalculateCRC(ref buffer, 1, (ushort)(size + 2));
            ushort crc = (ushort)((buffer[size + 3] << 8) | buffer[size + 4]);
            if (crcCalc != crc) return false;
            return true;
        }
        /// <summary>
        /// The CRC starts at 0. For each byte, the high byte of the running value XOR the data byte
        /// picks a table entry, and the value shifted left by 8 is XORed with that entry. The shift
        /// is done in int and the compound assignment narrows it back to ushort, dropping bits
        /// above 16.
        /// </summary>
        private ushort CalculateCRC(ref byte[] data, int startIndex, ushort iLength) {
            ushort index;
            ushort crc;
			crc = 0;
			index = (ushort)startIndex;
            for (; iLength > 0; iLength--) {
                byte temp = (byte)(crc >> 8);
                temp ^= data[index];
                crc <<= 8;
                crc ^= (ushort)crcTable[temp];
				index++;
            }
            return crc;
        }
        /// <summary>
        /// Returns the block's data bytes as text with trailing spaces trimmed, or null when the
        /// buffer is shorter than the block plus five bytes. Byte 2 is read before that check, so
        /// the buffer must hold at least three bytes.
        /// </summary>
        private string GetStringFromBuffer(ref byte[] buffer) {
			int blockSize = CalcBufferBlockSize(buffer[2]);
            if (buffer.Length < blockSize + 5) return null;
			byte[] dataBytes = new byte[blockSize];
			Array.Copy(buffer, 3, dataBytes, 0, blockSize);
            string result = Conversion.ByteArrayToString(dataBytes);
            result = result.TrimEnd(' ');
			return result;
        }

		/// <summary>
		/// Each read builds a new tab holding the current search flag. Assigning a tab back copies
		/// its flag and saves it to the ini file; null is ignored.
		/// </summary>
		protected override InstrumentOptionTab OptionTab {
			get {
                return new Cel24xOptionTab() {
                    ActiveInSearch = this.activeInSearch
                };
			}
			set {
				if (value == null) return;
				this.activeInSearch = value.ActiveInSearch;
                IniFile.WriteBool(IniFile.CEL_24X, IniFile.ACTIVE_IN_SEARCH, this.activeInSearch);
            }
		}
		#endregion Communication

		#region Data structures
		/// <summary>
		/// One downloaded run. Path.GetTempFileName creates its temp file when the record is built,
		/// and the writer opens lazily on the first line and replaces that empty file. Start time,
		/// interval and line count are kept for naming and copying.
		/// </summary>
		public class RunRecord {
			public const string EXTENSION = ".csv";

			public ArrayList lines;
			public string tempFileName = Path.GetTempFileName();
			private StreamWriter writer = null;
			public DateTime startTime;
			public int interval = 1;
			public int lineCount;
			public RunRecord() {
			}
			private bool OpenTempFile() {
				writer = new StreamWriter(tempFileName);
				return true;
			}
			public bool CloseTempFile() {
				if (writer != null) {
					writer.Close();
					writer = null;
				}
				return true;
			}
			public void DeleteTempFile() {
				CloseTempFile();
				File.Delete(tempFileName);
			}

			public bool WriteLineToTempFile(string line) {
				if (writer == null) OpenTempFile();
				writer.WriteLine(line);
				return true;
			}
			/// <summary>
			/// Copies the temp file into the given writer; a read or write error closes the temp
			/// file and is passed on to the caller.
			/// </summary>
			public void WriteInfoToFile(ref StreamWriter writer) {
				// Progress updates every lineCount/100 lines, but at least every line, so a run of
				// 250 lines updates every second line.
				int lineCount = 0;
				int progressUpdateMod = this.lineCount / 100;
                if (progressUpdateMod == 0) progressUpdateMod = 1;
                StreamReader reader = null;
                try {
                    string line;
                    reader = new StreamReader(tempFileName);
                    while ((line = reader.ReadLine()) != null) {
                        if ((lineCount % progressUpdateMod) == 0) {
                            MainForm.Instance.UpdateStatus(lineCount);
                        }
                        writer.WriteLine(line);
                        lineCount++;
                    }
                    reader.Close();
                    MainForm.Instance.UpdateStatus(this.lineCount);
                } catch (Exception) {
                    if (reader != null) reader.Close();
                    throw;
				}
			}
			public string BuildFilename(string serialNumber) {
				string result = serialNumber + "_";
				result += startTime.ToString("yyyy-MM-dd_HH-mm-ss");
				return result;
			}
		}
		/// <summary>
		/// Typed wrapper around CollectionBase for RunRecord. The indexer and Remove throw
		/// IndexOutOfRangeException for an index below 0 or at or past Count.
		/// </summary>
		public class RunRecordCollection : CollectionBase {
			public void Add(RunRecord runRecord) {
				List.Add(runRecord);
			}
			public void Remove(int index) {
				if (index < 0 | index >= this.Count)
					throw new IndexOutOfRangeException();
				List.RemoveAt(index);
			}
			public virtual RunRecord this[int index] {
				get {
					// this prevents accessing invalid data
					if (index < 0 | index >= this.Count)
						throw new IndexOutOfRangeException();
					return (RunRecord)(List[index]);
				}
			}
			/// <summary>
			/// Runs before the list is emptied, so Clear deletes every run's temp file.
			/// </summary>
			protected override void OnClear() {
				foreach (RunRecord runRecord in List) {
					runRecord.DeleteTempFile();
				}
				base.OnClear();
			}

		}
		#endregion Data structures
    }
}
