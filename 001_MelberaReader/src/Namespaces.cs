// Namespaces that files import; every type of the program lives in Melbera.Reader.
namespace Melbera.Reader.Core { }
namespace Melbera.Reader.Pdf { }
namespace Melbera.Reader.Services { }
namespace Melbera.Reader.Document { }
