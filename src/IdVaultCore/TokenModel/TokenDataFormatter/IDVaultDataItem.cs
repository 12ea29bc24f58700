/*
 * Base for token data items: each subclass supplies a security flag, a search attribute and its
 * serialized bytes. ToTokenDataItem packs them with the stored type into a TokenDataItem that is
 * always modifiable and carries a fixed application name.
 */
using System;
using MellaTor.IdVaultCore.TokenModel.Devices;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    public abstract class IDVaultDataItem : IDisposable
    {
        protected TokenDataType type;
        
        public IDVaultDataItem(TokenDataType type) 
        { 
            this.type = type; 
        }

        public TokenDataType Type { get { return type; } }
        
        public TokenDataItem ToTokenDataItem()
        {
            bool modifiable = true;
            string application = "MellaTor";
            return new TokenDataItem(IsSecure, modifiable, SearchAttribute, application, type, DataAsBytes());
        }

        public virtual void Dispose() {}

        protected abstract bool IsSecure { get; }
        protected abstract string SearchAttribute { get; }
        protected abstract byte[] DataAsBytes();
    }
}
