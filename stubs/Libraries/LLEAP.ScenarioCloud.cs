// A plain stand-in for the maker's cloud sign-in and sync service LLEAP.ScenarioCloud (outside code
// that can't be had). There is no server: signing in signs in the local Windows user, the stored
// users, the signed-in user and each user's last sync time are kept in a local XML file
// (%LOCALAPPDATA%\Zalrevel Medical\ScenarioCloud\ScenarioCloud.xml) so a later start sees them, and a
// sync checks the free disk space and records its time. The subscription answers unpaid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LLEAP.ScenarioCloud
{
    public static class PublicConstants
    {
        public const int SWITCHUSER_LOGIN_FAIL = 0;
        public const int SWITCHUSER_LOGIN_SUCCESS = 1;
        public const int SWITCHUSER_LOGIN_PENDING = 2;
        public const int OFFLINE_SWITCHUSER_SUCCESS = 3;
    }

    /// <summary>A stored user. An empty one stands for a new user.</summary>
    public class LoginData
    {
        public string UserID { get; set; }
        public string UserDisplayName { get; set; }
        public bool NeedCredential { get; set; }
    }

    public class SigningInProgressEvntArgs : EventArgs
    {
        public SigningInProgressEvntArgs(bool isInProgress, string userName)
        {
            this.isInProgress = isInProgress;
            UserName = userName;
        }

        public bool isInProgress { get; }
        public string UserName { get; }
    }

    public class SyncProgressInfo
    {
        public SyncProgressInfo(int totalProgressPercent)
        {
            TotalProgressPercent = totalProgressPercent;
        }

        public int TotalProgressPercent { get; }
    }

    public enum SyncErrorID
    {
        OutOfDiskSpace
    }

    public class SyncError
    {
        public SyncError(SyncErrorID id)
        {
            ID = id;
        }

        public SyncErrorID ID { get; }
    }

    public class SyncResult
    {
        public List<SyncError> Errors { get; } = new List<SyncError>();
    }

    public class ScenarioCloudManager
    {
        private const long MinimumFreeBytes = 100L * 1024 * 1024;
        private const string NoSubscriptionText = "No active subscription";

        private static readonly object _lock = new object();
        private static ScenarioCloudManager _instance;

        private readonly string _file;
        private List<User> _users = new List<User>();
        private string _currentId;
        private string _previousId;
        private string _pendingId;

        private ScenarioCloudManager()
        {
            _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrevel Medical", "ScenarioCloud", "ScenarioCloud.xml");
            ReloadLocalData();
        }

        public static ScenarioCloudManager Get()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new ScenarioCloudManager());
            }
        }

        /// <summary>Raised with true when a sign-in starts, and with false only when it fails: after a
        /// successful sign-in the caller's first sync ends the progress state.</summary>
        public event EventHandler<SigningInProgressEvntArgs> SigningInProgress;

        public bool IsLoggedIn => Find(_currentId) != null;

        public bool IsSwitchingInProgress => _pendingId != null;

        /// <summary>The signed-in user's last successful sync; MinValue when never or nobody.</summary>
        public DateTime LastSynched => Find(_currentId)?.LastSynched ?? DateTime.MinValue;

        /// <summary>Signs in the local Windows user and stores it.</summary>
        public bool Login()
        {
            var name = Environment.UserName;
            SigningInProgress?.Invoke(this, new SigningInProgressEvntArgs(true, name));
            lock (_lock)
            {
                _currentId = FindOrAdd(Environment.UserDomainName + "\\" + name, name).Id;
                Save();
            }
            return true;
        }

        public void Logout()
        {
            lock (_lock)
            {
                _currentId = null;
                Save();
            }
        }

        /// <summary>Takes up a sign-in or sign-out that another program wrote to the file.</summary>
        public void EnsureLoggedIn()
        {
            ReloadLocalData();
        }

        public bool CheckForInternetConnection()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Reports 50% after the disk check and 100% after recording the sync time. With less than
        /// 100 MB free on the data drive the result holds OutOfDiskSpace and no time is recorded.
        /// </summary>
        public SyncResult Sync(Action<SyncProgressInfo> progress)
        {
            var result = new SyncResult();
            if (!IsLoggedIn)
                return result;

            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            if (new DriveInfo(Path.GetPathRoot(_file)).AvailableFreeSpace < MinimumFreeBytes)
            {
                result.Errors.Add(new SyncError(SyncErrorID.OutOfDiskSpace));
                return result;
            }
            progress?.Invoke(new SyncProgressInfo(50));

            lock (_lock)
            {
                var user = Find(_currentId);
                if (user != null)
                {
                    user.LastSynched = DateTime.Now;
                    Save();
                }
            }
            progress?.Invoke(new SyncProgressInfo(100));
            return result;
        }

        public string GetUserDisplayName() => Find(_currentId)?.Name;

        public string GetUserID() => Find(_currentId)?.Id;

        public string GetPreviousUserDisplayName() => Find(_previousId)?.Name;

        public string GetSubscriptionDisplayText() => IsLoggedIn ? NoSubscriptionText : null;

        public string GetPreviousSubscriptionDisplayText() => Find(_previousId) != null ? NoSubscriptionText : null;

        public int? GetSubscriptionRemainingDays() => 0;

        public bool IsSubscriptionValid() => false;

        /// <summary>Null: there is no limit on the time offline.</summary>
        public int? GetOfflineRemainingDays() => null;

        public List<LoginData> GetBackupUserList()
        {
            lock (_lock)
            {
                return _users.Select(u => new LoginData { UserID = u.Id, UserDisplayName = u.Name }).ToList();
            }
        }

        /// <summary>
        /// A stored user, or the local Windows user for an empty LoginData. Online the switch is left
        /// pending until SwitchUserData; offline a stored user is switched to at once and a new user
        /// fails.
        /// </summary>
        public Task<int> SwitchLoginUser(LoginData user)
        {
            var isNew = string.IsNullOrEmpty(user.UserID);
            var name = isNew ? Environment.UserName : user.UserDisplayName;
            SigningInProgress?.Invoke(this, new SigningInProgressEvntArgs(true, name));
            var online = CheckForInternetConnection();
            int outcome;
            lock (_lock)
            {
                var target = isNew
                    ? (online ? FindOrAdd(Environment.UserDomainName + "\\" + name, name) : null)
                    : Find(user.UserID);
                if (target == null)
                {
                    outcome = PublicConstants.SWITCHUSER_LOGIN_FAIL;
                }
                else if (online)
                {
                    _previousId = _currentId;
                    _pendingId = target.Id;
                    _currentId = null;
                    outcome = PublicConstants.SWITCHUSER_LOGIN_PENDING;
                }
                else
                {
                    _currentId = target.Id;
                    Save();
                    outcome = PublicConstants.OFFLINE_SWITCHUSER_SUCCESS;
                }
            }
            if (outcome == PublicConstants.SWITCHUSER_LOGIN_FAIL)
                SigningInProgress?.Invoke(this, new SigningInProgressEvntArgs(false, name));
            return Task.FromResult(outcome);
        }

        /// <summary>Completes a pending switch: the pending user becomes the signed-in one.</summary>
        public int SwitchUserData()
        {
            lock (_lock)
            {
                if (_pendingId == null)
                    return PublicConstants.SWITCHUSER_LOGIN_FAIL;
                _currentId = _pendingId;
                _pendingId = null;
                _previousId = null;
                Save();
                return PublicConstants.SWITCHUSER_LOGIN_SUCCESS;
            }
        }

        /// <summary>Removes a stored user; deleting the signed-in user signs out.</summary>
        public void DeleteUser(string userId)
        {
            lock (_lock)
            {
                _users.RemoveAll(u => u.Id == userId);
                if (_currentId == userId)
                    _currentId = null;
                Save();
            }
        }

        /// <summary>Reads the stored users and the signed-in user from the file again.</summary>
        public void ReloadLocalData()
        {
            lock (_lock)
            {
                _users = new List<User>();
                _currentId = null;
                if (!File.Exists(_file))
                    return;
                var root = XDocument.Load(_file).Root;
                foreach (var e in root.Elements("User"))
                {
                    _users.Add(new User
                    {
                        Id = (string)e.Attribute("ID"),
                        Name = (string)e.Attribute("DisplayName"),
                        LastSynched = (DateTime?)e.Attribute("LastSynched") ?? DateTime.MinValue
                    });
                }
                _currentId = (string)root.Attribute("CurrentUser");
            }
        }

        /// <summary>Nag windows are not shown by this stand-in: it sets no offline limit of its own.</summary>
        public void CheckNagWindows(Action<Action<int>, Action> sync)
        {
        }

        private User Find(string id)
        {
            lock (_lock)
            {
                return id == null ? null : _users.FirstOrDefault(u => u.Id == id);
            }
        }

        private User FindOrAdd(string id, string name)
        {
            var user = Find(id);
            if (user == null)
            {
                user = new User { Id = id, Name = name, LastSynched = DateTime.MinValue };
                _users.Add(user);
            }
            return user;
        }

        private void Save()
        {
            var root = new XElement("ScenarioCloud");
            if (IsLoggedIn)
                root.SetAttributeValue("CurrentUser", _currentId);
            foreach (var u in _users)
            {
                var e = new XElement("User", new XAttribute("ID", u.Id), new XAttribute("DisplayName", u.Name ?? ""));
                if (u.LastSynched != DateTime.MinValue)
                    e.SetAttributeValue("LastSynched", u.LastSynched);
                root.Add(e);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            new XDocument(root).Save(_file);
        }

        private class User
        {
            public string Id;
            public string Name;
            public DateTime LastSynched;
        }
    }
}
