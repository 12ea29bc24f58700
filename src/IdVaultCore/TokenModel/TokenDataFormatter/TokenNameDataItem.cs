/*
 * Holds a token's display name as raw ASCII bytes with no version byte or length prefix, so the
 * whole data value is the name. A failed decode of the incoming array, e.g. null, yields an empty
 * name, and characters outside ASCII are written as '?'.
 */
using System;
using System.Text;

using MellaTor.IdVaultCore.Utils;
using MellaTor.IdVaultCore.TokenModel.Devices;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    public class TokenNameDataItem : IDVaultDataItem
    {
        protected string name;

        public TokenNameDataItem(byte[] data) : base(TokenDataType.idTokenName)
        {
            try
            {
                name = Encoding.ASCII.GetString(data);
            }
            catch (Exception)
            {
                name = string.Empty;
            }            
        }

        public TokenNameDataItem(string name) : base(TokenDataType.idTokenName)
        {
            this.name = name;
        }

        public string Name { get { return name; } }

        protected override bool IsSecure
        {
            get { return false; }
        }

        protected override string SearchAttribute
        {
            get { return "idTokenName"; }
        }

        protected override byte[] DataAsBytes()
        {
            byte[] nameBytes = Encoding.ASCII.GetBytes(name);
            return nameBytes;
        }
    }
}
