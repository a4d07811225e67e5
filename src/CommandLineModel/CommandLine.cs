#region using

using System;
using System.Collections.Specialized;

# endregion

namespace FenveNor.CommandLineModel {
    public class CommandLine {
        // The collection that holds the command line information
        private static StringDictionary dictionary = new StringDictionary();

        /// <summary>
        /// Environment;           new IniFile section; default is "default"
        /// </summary>
        public const string PARAM_ENV = "env";

        public const string DELETE_DATABASE = "deleteDatabase";

        /// <summary>
        /// User interface language: for the parameter "language"
        /// </summary>
        public const string LANGUAGE = "language";

        /// <summary>
        /// For the parameter "apex"
        /// </summary>
        public const string APEX = "apex";

        /// <summary>
        /// For the parameter "cel-24x"
        /// </summary>
        public const string CEL_24X = "cel-24x";

        /// <summary>
        /// For the parameter "cel-35x"
        /// </summary>
        public const string CEL_35X = "cel-35x";

        /// <summary>
        /// For the parameter "cel-63x"
        /// </summary>
        public const string CEL_63X = "cel-63x";

        /// <summary>
        /// For the parameter "tuff"
        /// </summary>
        public const string TUFF = "tuff";

        /// <summary>
        /// Constructor
        /// </summary>
        public CommandLine() {
        } // CommandLine

        /// <summary>
        /// An executable file may be invoked from the command line using parameters, and these may be used to supply
        /// information to the program.
        /// </summary>
        /// <remarks>
        /// <para>A parameter is preceeded by '/' and it may have one value, separated from the parameter
        /// name by ':'.</para>
        /// <para>If the same parameter appears more than once, the last occurrence is kept.</para>
        /// <para>Examples.</para>
        /// <para>Select an environment: /env:test</para>
        /// <para>A parameter without a value: /apex</para>
        /// </remarks>
        /// <param name="args">The parameters that undergo processing</param>
        public static void Process(string[] args) {
            // clear down the dictionary
            dictionary.Clear();

            // do nothing if there is nothing to do
            if (args == null)
                return;

            // parameter, value
            string parameter;
            string value;
            // working space
            int index;

            // look through all the arguments from the start
            foreach (string argument in args) {
                // anything in this argument?
                if (argument.Length != 0) {
                    // is it a valid parameter?
                    if (argument[0] == '/') {
                        // index of value separator
                        index = argument.IndexOf(':');

                        // any parameter value?
                        if (index < 0) {
                            // no value?
                            parameter = argument;
                            value = string.Empty;
                        }

                        // there is a value
                        else {
                            parameter = argument.Substring(0, index);
                            // careful about the index being right at the end of the string
                            if (index < argument.Length - 1) {
                                value = argument.Substring(index + 1, argument.Length - 1 - index);
                            }
                            // nothing after the ':'
                            else {
                                value = string.Empty;
                            }
                        } // else

                        // extract the parameter to the right of the '/'
                        if (parameter.Length > 1) {
                            parameter = parameter.Substring(1, parameter.Length - 1);
                        } else
                            parameter = string.Empty;

                        // sensitivity to unusual cases
                        if (parameter.Length != 0) {
                            // make sure that the same key is not entered twice
                            if (dictionary.ContainsKey(parameter)) {
                                // remove the parameter
                                dictionary.Remove(parameter);
                            }

                            // add the correct parameter and value
                            dictionary.Add(parameter, value);
                        }
                    } // if valid parameter
                } // if
            } // foreach
        } // Process

        /// <summary>
        /// Get the command line parameter value
        /// </summary>
        public static string GetParameter(string key) {
            // return the corresponding value
            return dictionary[key];
        } // GetParameter

        /// <summary>
        /// Does a parameter exist?
        /// </summary>
        public static bool ParameterExists(string key) {
            // return false if there's nothing there
            return (dictionary[key] != null);
        }
    } // class
}
