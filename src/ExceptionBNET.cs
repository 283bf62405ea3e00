/*
 * Turns a short error-code string into a readable message and sends it, with the code appended, to
 * the client's error output at the moment the exception is constructed. Codes are a prefix and a
 * sub-code joined by a dash, and any code the table lacks still gets a generic message.
 */
using System;

namespace QuasaBex
{
    internal class ExceptionBNET : Exception
    {
        /// <summary>
        /// Receives the printed message, so it must be non-null before construction.
        /// </summary>
        private ClientBNET _client;
        private string _error_code;

        /// <summary>
        /// Printing happens inside the constructor, so the message is output even if the exception
        /// is never thrown; a null client makes construction itself throw.
        /// </summary>
        public ExceptionBNET(string error_code, ClientBNET client)
        {
            this._error_code = error_code;
            this._client     = client;
            this.Print();
        }

        public void Print()
        {
            // For example, code "0x54-02" prints "wrong password (0x54-02)".
            this._client.PrintError(this.MessageError() + " (" + this._error_code + ")");
        }

        private string MessageError()
        {
            // Matching is exact and case-sensitive, so "0x54-0e" falls to the default case.
            switch (this._error_code)
            {
                case "0x50-1": return "unable to get mpq_name";
                case "0x50-2": return "unable to get hash_command";
                case "0x50-3": return "unable to initialize decoder";
                case "0x50-4": return "unable to get exe file info";
                case "0x50-5": return "unable to compute hash";
                case "0x50-6": return "unable to get exe file info";
                case "0x50-7": return "unable to check version";

                case "0x51-1": return "unable to initialize NLS";

                case "0x51-101": return "invalid version";
                case "0x51-200": return "invalid RoC CD-Key";
                case "0x51-201": return "RoC CD-Key in use";
                case "0x51-202": return "banned RoC CD-Key";
                case "0x51-203": return "wrong RoC product";
                case "0x51-210": return "invalid TFT CD-Key";
                case "0x51-211": return "TFT CD-Key in use";
                case "0x51-212": return "banned TFT CD-Key";
                case "0x51-213": return "wrong TFT product";

                case "0x53-01": return "account doesn't exist";

                case "0x54-02": return "wrong password";
                case "0x54-0E": return "an e-mail address needs to be specified for this account";

                // The code already appears here, and Print appends it again, giving "unknown error
                // (X) (X)".
                default: return "unknown error (" + this._error_code + ")";
            }
        }
    }
}
