/*
 * Exposes a minimal managed class to COM under a fixed class id and ProgId.
 */
using System.Runtime.InteropServices;

namespace ManagedCom
{
    /// <summary>
    /// AutoDual generates a class interface callable through both IDispatch and early-bound vtable
    /// calls.
    /// </summary>
    [ComVisible(true)]
    [Guid("D4D4D4D4-0000-4000-8000-000000000001")]
    [ProgId("ManagedCom.Widget")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Widget
    {
        public int Answer()
        {
            return 42;
        }
    }
}
