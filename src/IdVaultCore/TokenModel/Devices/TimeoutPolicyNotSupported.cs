/*
 * Exception type with parameterless and message constructors only, no inner-exception overload.
 */
using System;

namespace MellaTor.IdVaultCore.TokenModel.Devices
{
    public class TimeoutPolicyNotSupported : ApplicationException
    {

        public TimeoutPolicyNotSupported() : base() { }
        public TimeoutPolicyNotSupported( string msg)  : base( msg) { }
    }
}
