// Namespaces that some files import but take nothing from. Each holds one placeholder type, so
// those using directives compile.

namespace ZenteFen
{
    internal class NamespacePlaceholder { }
}

namespace UtilLib
{
    internal class NamespacePlaceholder { }
}

namespace DorviDor.Control
{
    internal class NamespacePlaceholder { }
}

namespace DorviDor.RemoteComponents
{
    internal class NamespacePlaceholder { }
}
