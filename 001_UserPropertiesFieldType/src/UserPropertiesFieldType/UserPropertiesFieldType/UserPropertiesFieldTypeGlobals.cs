using System.Collections.Generic;

namespace Harepoint.UserCatalog.UserPropertiesFieldType
{
    class Globals
    {
        public const string PropertyListTitle = "Harepoint User Catalog Property List";
    }
}
