// Stand-in for the game: namespaces the pack imports but takes nothing from.
namespace Il2CppSLZ.Data { internal static class Imported { } }
namespace Il2CppSLZ.ButtonSystem { internal static class Imported { } }
namespace Il2CppSLZ.Marrow.Audio { internal static class Imported { } }
namespace Il2CppSLZ.Marrow.Input { internal static class Imported { } }
