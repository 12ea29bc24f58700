/*
 * Pairs the form fields a SiteListener records with the element that ends recording, and disposes
 * the password entries it holds.
 */
using System;
using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.DOMHTML.SiteListeners
{
    public class SiteListenerInfo : IDisposable
    {
        public FormInfo[] ElementsToRecord;
        /// <summary>
        /// The element that ends recording; the listeners above pass a submit element here.
        /// </summary>
        public FormInfo EndRecordElement;
        private bool disposed = false;

        public SiteListenerInfo(FormInfo[] ElementsToRecord, FormInfo EndRecordElement)
        {
            this.ElementsToRecord = ElementsToRecord;
            this.EndRecordElement = EndRecordElement;
        }

        public void Dispose()
        {
            Dispose(true);
            // Use SupressFinalize in case a subclass
            // of this type implements a finalizer.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Only PasswordFormInfo entries are disposed, and text and other entries are
                    // left alone. The end element is disposed only when it is itself a
                    // PasswordFormInfo, and the flag makes a second Dispose do nothing.
                    foreach (FormInfo fi in ElementsToRecord)
	                {
		                if (fi is PasswordFormInfo)
                        {
                            ((PasswordFormInfo)fi).Dispose();
                        }
	                }
                    PasswordFormInfo pfi = this.EndRecordElement as PasswordFormInfo;
                    if(pfi != null)
                    {
                        pfi.Dispose();
                    }
                }
                // Indicate that the instance has been disposed.
                disposed = true;
            }
        }
    }
}
