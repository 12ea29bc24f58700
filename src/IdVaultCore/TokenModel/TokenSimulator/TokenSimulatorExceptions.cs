/*
 * Exceptions for a vault file that can't be read: a required element missing, an attribute missing
 * from an element, or a document that isn't a vault file. Each derives from ApplicationException
 * and builds its message from the names passed in.
 */
using System;

namespace MellaTor.IdVaultCore.TokenModel.TokenSimulator
{
    /// <summary>
    /// The vault file lacks an element that its format requires.
    /// </summary>
    public class MissingTokenSimulatorElement : ApplicationException
    {
        public MissingTokenSimulatorElement(string element)
            : base("The token file has no " + element + " element.")
        {
        }
    }

    public class MissingTokenSimulatorAttribute : ApplicationException
    {
        public MissingTokenSimulatorAttribute(string attribute, string element)
            : base("The " + element + " element of the token file has no " + attribute + " attribute.")
        {
        }
    }

    public class NotTokenSimulatorDocument : ApplicationException
    {
        public NotTokenSimulatorDocument()
            : base("The file is not a token file.")
        {
        }
    }
}
