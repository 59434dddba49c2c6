/*
 * Holds the merge process's captured output lines and derives an error flag and a user message
 * from standard output alone; standard error is kept but not inspected here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Export
{
    public class ProcessResults
    {
        public IReadOnlyCollection<string> StandardOutput { get; }
        public IReadOnlyCollection<string> StandardError { get; }

        public ProcessResults(IReadOnlyCollection<string> standardOutput, IReadOnlyCollection<string> standardError)
        {
            StandardOutput = standardOutput ?? throw new ArgumentNullException(nameof(standardOutput));
            StandardError = standardError ?? throw new ArgumentNullException(nameof(standardError));
        }

        /// <summary>
        /// Any standard-output line containing "Error:" counts as a failure, whatever standard
        /// error holds.
        /// </summary>
        public bool HasErrors => StandardOutput.Any(s => s.Contains("Error:"));

        public string GetErrorMessage()
        {
            var errorMessageBuilder = new StringBuilder();
            errorMessageBuilder.Append(@"Export task result merge error");
            errorMessageBuilder.Append(": ");
            // Error lines that mention an unknown or unrecognized type give the stream-type
            // message; any other error gives the generic one.
            if(StandardOutput.Where(s => s.Contains("Error:")).Any(error => error.Contains("has unknown type") || error.Contains("could not be recognized")))
            {
                errorMessageBuilder.Append("Unknown type of video stream");
                errorMessageBuilder.Append(".");
            }
            else
            {
                errorMessageBuilder.Append("unknown error.");
            }

            return errorMessageBuilder.ToString();
        }
    }
}
