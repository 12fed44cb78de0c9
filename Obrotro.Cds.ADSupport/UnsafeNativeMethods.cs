using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.Cds.ADSupport
{
    internal static class UnsafeNativeMethods
    {
        private const int NameFullyQualifiedDN = 1;

        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetComputerObjectName(int nameFormat, StringBuilder name, ref uint size);

        /// <summary>
        /// This computer's distinguished name in its domain, or null when Windows cannot give it.
        /// </summary>
        internal static string ComputerDN
        {
            get
            {
                uint size = 1024;
                StringBuilder name = new StringBuilder((int)size);
                return GetComputerObjectName(NameFullyQualifiedDN, name, ref size) ? name.ToString() : null;
            }
        }
    }
}
