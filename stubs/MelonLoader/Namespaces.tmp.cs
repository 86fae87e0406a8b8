namespace MelonLoader { internal class NsPlaceholder0 { } }
namespace MelonLoader.Preferences { internal class NsPlaceholder1 { } }
namespace MelonLoader.Utils { internal class NsPlaceholder2 { } }
