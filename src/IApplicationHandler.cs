/*
 * Connects nodes, editors and windows to the program. ApplicationNode uses Translate for its
 * texts, RemoveNode after a confirmed delete, and ExecuteCustomProtocolURL for non-web schemes in
 * a click. The other members cover settings storage, rebuilds, updates and sync.
 */
using LaunchPortal.Nodes;

namespace LaunchPortal
{
    /// <summary>
    /// The program as the tiles, editors and windows reach it; MainWindow_VM is the one implementation.
    /// </summary>
    public interface IApplicationHandler
    {
        string Translate(string key);
        void Minimize();
        void RebuildVersions();
        void RebuildTiles();
        void ForceUpdatesCheck();
        void NodesUpdated();
        ApplicationNode GetRootNode();
        ApplicationNode AddNode(string categoryDisplayName);
        void RemoveNode(ApplicationNode node);
        void ExecuteCustomProtocolURL(string URL);
        NodeDataStorage GetSettings();
        NodeDataStorage LoadSettings(string specificFile = null);
        void SaveSettings(NodeDataStorage storage);
        NodeDataStorage CreateSettings(NodeDataStorage customStorage = null, bool save = true);
        string GetFilename();
        string GetCustomFilename();
        void SyncSimStore2020(System.Action<int> progress = null, System.Action doneCallback = null);
    }
}
