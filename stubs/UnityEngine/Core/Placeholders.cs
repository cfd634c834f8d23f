// Stand-in for Unity namespaces that the game names only in `using` lines (not the real engine): one empty type each.
namespace UnityEditor { public static class EditorNamespaceStandIn { } }
namespace UnityEditor.Build.Reporting { public static class BuildReportingNamespaceStandIn { } }
namespace UnityEditor.SceneManagement { public static class EditorSceneManagementNamespaceStandIn { } }
namespace UnityEngine.Audio { public static class AudioNamespaceStandIn { } }
namespace UnityEngine.LowLevel { public static class LowLevelNamespaceStandIn { } }
namespace UnityEngine.U2D { public static class U2DNamespaceStandIn { } }

namespace UnityEngine.UIElements
{
    /// <summary>A UI Toolkit style sheet asset; the game only holds references to it.</summary>
    public class StyleSheet : ScriptableObject { }
}
