/*
 * Wraps a native event object so it can pass through IMellaTorHTML interfaces. EventObject hands
 * the native object back for FireEvent, and keyCode reads and writes the native key code.
 */
namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

    using mshtml;

    public class MSIEHTMLEventObj : IMellaTorHTMLEventObj
    {
        IHTMLEventObj m_EventObj;

        public MSIEHTMLEventObj(IHTMLEventObj eventObj)
        {
            m_EventObj = eventObj;
        }

        #region IMellaTorHTMLEventObj Members

        public object EventObject
        {
            get { return this.m_EventObj; }
        }

        public int keyCode
        {
            get
            {
                return this.m_EventObj.keyCode;
            }
            set
            {
                this.m_EventObj.keyCode = value;
            }
        }
        #endregion
    }
}
