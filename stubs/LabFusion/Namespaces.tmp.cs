namespace LabFusion { internal class NsPlaceholder0 { } }
namespace LabFusion.Entities { internal class NsPlaceholder1 { } }
namespace LabFusion.Marrow.Extenders { internal class NsPlaceholder2 { } }
namespace LabFusion.Network { internal class NsPlaceholder3 { } }
namespace LabFusion.Network.Serialization { internal class NsPlaceholder4 { } }
namespace LabFusion.Player { internal class NsPlaceholder5 { } }
namespace LabFusion.SDK.Modules { internal class NsPlaceholder6 { } }
namespace LabFusion.Utilities { internal class NsPlaceholder7 { } }
