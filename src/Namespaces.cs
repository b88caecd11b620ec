// Namespaces that files import and that hold no class of their own in this program.
namespace MibeFen.Controls { }
namespace MibeFen.Forms { }
namespace MibeFen.Networking { }
namespace MibeFen.Managers { }
namespace MibeFen.Plugins { }
namespace MibeFen.Views { }
