// Stand-in for Windows Runtime namespaces that IxneVexMail files name in using directives but take no type from
// (Windows.Networking.Connectivity, Windows.Networking.Proxy, Windows.Security.Credentials,
// Windows.Security.Cryptography.Certificates, Windows.Storage.Search, Windows.Storage.Pickers, Windows.UI.Xaml.Controls).
// A namespace exists only through a type, so each holds one internal, empty marker.
namespace Windows.Networking.Connectivity { internal static class NamespaceMarker { } }
namespace Windows.Networking.Proxy { internal static class NamespaceMarker { } }
namespace Windows.Security.Credentials { internal static class NamespaceMarker { } }
namespace Windows.Security.Cryptography.Certificates { internal static class NamespaceMarker { } }
namespace Windows.Storage.Search { internal static class NamespaceMarker { } }
namespace Windows.Storage.Pickers { internal static class NamespaceMarker { } }
namespace Windows.UI.Xaml.Controls { internal static class NamespaceMarker { } }
