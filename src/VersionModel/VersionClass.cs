namespace FenveNor.VersionModel {
    /// <summary>
    /// This Class provides the Version Number information only.
    /// </summary>
    /// <remarks>
    ///  - You <b>MUST</b> change all the version numbers. Some numbers are updated when you release a build for test or a full
    ///    version for release to production. Other numbers only change when you change your executable as per the instructions below.
    ///  - If you change your binary file in SOME WAY, then you MUST update all or some of the version numbers as follows:
    ///    - You MUST change the DEVELOPMENT_NUMBER. Increase this value when you change yout binary file in some way. NOTE: Always display
    ///      the whole version number in your About.. form.
    ///    - If the change to your binary was a significant change, then also increase your MAJOR_NUMBER.
    ///    - If you change a MAJOR_NUMBER then always reset the DEVELOPMENT_NUMBER to zero.
    ///
    ///
    ///
    ///  - You MUST change the CODE_NUMBER in the case where this is a completely new piece of software in which case you must get
    ///    a code number from a configuration manager. IF THIS IS NOT A COMPLETELY NEW PIECE OF SOFTWARE THEN DO NOT CHANGE THE
    ///    CODE_NUMBER, but do follow all the instructions in the preceeding point.
    ///
    /// </remarks>
    internal class VersionClass {
        /// <summary>
        /// Constant. Always use 131.
        /// </summary>
        public const string PROJECT_NUMBER = "131";

        /// <summary>
        /// This must be referred to the configuration manager and changed ONLY when the binary technical nature of the
        /// delivery is different from the last time. The number 109 is only unique to this project - do not reuse this
        /// number for others. This is the first item of the version number.
        /// </summary>
        public const string CODE_NUMBER = "109";

        /// <summary>
        /// This is updated when you change the project in some way. This is the third item of the version number.
        /// </summary>
        /// <remarks>
        /// The number is informal, and it goes:
        /// <para>1.</para><para>2.</para><para>...2.49</para><para>2A.</para><para>2B.</para> .. <para>2Z.</para><para>3.</para> and so on as you make updates.
        ///
        /// <para></para>
        /// <para> - The reason for the informal decimal-character alternate counting is that the number 2.49 is easier to remember than 4A (say).
        /// The main idea is that you keep all the numbers one or two characters long.</para>
        /// <para> - On the other hand, the reason for the formal subsequent counting is that after Microsoft's assembly version numbering
        /// scheme of n.n.n.n you can use all the n's just the way you want.</para>
        /// </remarks>
        public const string MAJOR_NUMBER = "04";

        /// <summary>
        /// This is updated for each subsequent delivery and each subsequent recompile. This is the fourth item of the version number.
        /// </summary>
        public const string DEVELOPMENT_NUMBER = "00";

        /// <summary>
        /// Microsoft assembly version number. Do not change this string.
        /// </summary>
        /// <remarks>Format is PPP.CCC.MM.DD</remarks>
        public const string ASSEMBLY_VERSION_NUMBER = PROJECT_NUMBER + "." + CODE_NUMBER + "." + MAJOR_NUMBER + "." + DEVELOPMENT_NUMBER;

        /// <summary>
        /// Drawing number for this project.
        /// </summary>
        public const string DRAWING_NUMBER = PROJECT_NUMBER + CODE_NUMBER + "A";

        /// <summary>
        /// A combination of CODE_NUMBER, MAJOR_NUMBER and DEVELOPMENT_NUMBER.
        /// </summary>
        public const string LONG_VERSION_NUMBER = CODE_NUMBER + "-" + MAJOR_NUMBER + "." + DEVELOPMENT_NUMBER;

        /// <summary>
        /// A combination of CODE_NUMBER and MAJOR_NUMBER.
        /// </summary>
        public const string SHORT_VERSION_NUMBER = CODE_NUMBER + "-" + MAJOR_NUMBER;

        /// <summary>
        /// Dynamically constructed. Do not change this string.
        /// </summary>
        /// <remarks>
        /// Development number is omitted from display while it is "00".
        /// </remarks>
        public static string Version {
            get {
                if (DEVELOPMENT_NUMBER == "00") {
                    return PROJECT_NUMBER + "." + SHORT_VERSION_NUMBER;

                } else {
                    return PROJECT_NUMBER + "." + LONG_VERSION_NUMBER;
                }
            }
        }
    } // class
}
