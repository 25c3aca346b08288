/*
 * Mutable holder for an overall code and a list of errors, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace CommonLib.Support
{
    public class ResultMessage
    {
        public int Code { get; set; }
        public List<Error> Errors { get; set; } = new List<Error>();
    }
}
