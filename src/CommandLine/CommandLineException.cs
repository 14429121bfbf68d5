/*
 * Exception that carries a failing Result code. Both constructors throw
 * ArgumentOutOfRangeException when given Result.Success, so every instance holds a non-success
 * result.
 */
using System;

namespace GalmeZo.CommandLine
{
    public class CommandLineException : Exception
    {
        public Result Result { get; private set; }

        public CommandLineException(Result result)
        {
            if (result == Result.Success)
                throw new ArgumentOutOfRangeException("result");

            this.Result = result;
        }
        public CommandLineException(Result result, string strMessage) : base(strMessage)
        {
            if (result == Result.Success)
                throw new ArgumentOutOfRangeException("result");

            this.Result = result;

        }
    }
}
