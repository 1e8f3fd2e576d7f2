// Namespaces of the framework that some loaders import and from which they use nothing.
namespace FenriTor.Indexus.Common.Configuration { }
namespace FenriTor.Indexus.Common.DBConnection { }
namespace FenriTor.Indexus.Common.ErrorLog { }
namespace FenriTor.Indexus.Common.Exceptions { }
namespace FenriTor.Indexus.Common.ExtensionMethods { }
namespace FenriTor.Indexus.Common.Extensions { }
namespace FenriTor.Indexus.Common.Interface { }
namespace FenriTor.Indexus.Common.MerchantAdapters { }
namespace FenriTor.Indexus.Common.Tags { }
namespace FenriTor.Indexus.Common.Common.Xml { }
namespace FenriTor.Indexus.ObjectModel.Basic.Location { }
namespace FenriTor.Indexus.ObjectModel.Branches.Locator { }
