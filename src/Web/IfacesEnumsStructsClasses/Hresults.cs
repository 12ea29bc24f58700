/*
 * Sorts an int status code into success or failure by its sign.
 */
namespace MellaTor.Web.IfacesEnumsStructsClasses
{
    public sealed partial class Hresults
    {
        public bool SUCCEEDED(int hr)
        {
            // Zero counts as success, so SUCCEEDED(0) returns true.
            return hr >= 0;
        }
        public bool FAILED(int hr)
        {
            // Any value with the sign bit set, such as -1, fails.
            return hr < 0;
        }
    }
}
