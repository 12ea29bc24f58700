/*
 * A serializable pair of a site record and a favorite record. Both are set in the constructor, and
 * other classes can only read them.
 */
using System;

using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.IPC
{
    [Serializable]
    public class SignonData
    {
        #region Properties
        public FavoriteInfo FavoriteInfo { get; private set; }
        public SiteInfo SiteInfo { get; private set; }
        #endregion

        public SignonData(SiteInfo si, FavoriteInfo fi)
        {
            SiteInfo = si;
            FavoriteInfo = fi;
        }
    }
}
