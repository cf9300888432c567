// Stand-in for BriririoSolidWorksAddin.dll, the add-in that SolidWorks (a CAD host not rebuilt
// here) loads. It holds only the COM-visible class that the installer registers and switches on.
using System.Runtime.InteropServices;

namespace BriririoSolidWorksAddin;

[ComVisible(true)]
[Guid("B8A3F1D2-4C6E-4A9B-8D7F-2E1C5A0B3D6F")]
public class Addin
{
}
