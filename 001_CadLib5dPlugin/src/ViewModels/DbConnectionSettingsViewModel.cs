/*
 * Holds the editable settings for a 5D database connection: database type, server, port,
 * authentication mode, user name and password, plus an interop type that decides whether they are
 * checked at all. InitializeFromConnectionString parses a semicolon-separated string into these
 * properties and decrypts the stored password. GetConnectionString builds a string back and
 * returns the password separately in encrypted form. Setters raise notifications for dependent
 * properties such as IsValid, UserName and Servers. The server list is created and filled lazily
 * per database type on first read, and SQL Server instances are discovered on a background worker.
 * The check command adds the plain password to the built string and asks Entity Framework whether
 * the database exists.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Input;
using CadLib5dPlugin;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.Common5d.Infrastructure.Utils;
using Valbevel.CommonUI.Mvvm;
using Microsoft.SqlServer.Management.Smo;
using Serilog;

namespace CadLib5dPlugin.ViewModels
{
    public class DbConnectionSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// This lock is static and shared by every instance. It guards the lazy creation of the two
        /// server lists, so each list is created and its loading started at most once.
        /// </summary>
        private static readonly object ServersLock = new object();

        private NormsInteropType _interop5dType;

        public NormsInteropType Interop5dType
        {
            get => _interop5dType;
            set => Set(ref _interop5dType, value);
        }

        private Database5dType _dbType;

        public Database5dType DbType
        {
            get => _dbType;
            set
            {
                // Servers returns a different list for each database type, so its bindings must
                // re-read it whenever the type actually changes.
                if (Set(ref _dbType, value))
                {
                    OnPropertyChanged(nameof(Servers));
                }
            }
        }

        /// <summary>
        /// Database authentication is the default until a connection string sets Integrated
        /// Security.
        /// </summary>
        private Database5dAuthenticationType _authenticationType = Database5dAuthenticationType.AuthDb;

        public Database5dAuthenticationType AuthenticationType
        {
            get => _authenticationType;
            set
            {
                // The UserName getter reads a different backing field in each mode, so its binding
                // is refreshed together with IsValid.
                if (Set(ref _authenticationType, value))
                {
                    OnPropertyChanged(nameof(UserName));
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        /// <summary>
        /// Each list is null until Servers is first read with the matching DbType. The list is then
        /// created once and kept.
        /// </summary>
        private ObservableCollection<string> _msSqlServers;
        private ObservableCollection<string> _postgreSqlServers;

        public ObservableCollection<string> Servers
        {
            get
            {
                if (DbType == Database5dType.MsSql)
                {
                    lock (ServersLock)
                    {
                        // The list is returned outside the lock. For SQL Server it may still be
                        // empty while discovery runs.
                        if (_msSqlServers == null)
                        {
                            _msSqlServers = new ObservableCollection<string>();
                            // This is set before loading starts, so the flag stays true during
                            // discovery. The PostgreSQL path clears it again at once.
                            ServersLoading = true;
                            LoadServersAsync();
                        }
                    }

                    return _msSqlServers;
                }

                lock (ServersLock)
                {
                    if (_postgreSqlServers == null)
                    {
                        _postgreSqlServers = new ObservableCollection<string>();
                        ServersLoading = true;
                        LoadServersAsync();
                    }
                }

                return _postgreSqlServers;
            }
        }

        private bool _serversLoading = false;

        public bool ServersLoading
        {
            get => _serversLoading;
            set => Set(ref _serversLoading, value);
        }

        private string _server;

        public string Server
        {
            get => _server;
            set
            {
                if (Set(ref _server, value))
                {
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        /// <summary>
        /// Defaults to 5432, the standard PostgreSQL port. GetConnectionString writes it only for
        /// PostgreSQL.
        /// </summary>
        private int _port = 5432;

        public int Port
        {
            get => _port;
            set
            {
                if (Set(ref _port, value))
                {
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        #region Database credentials

        private string _winUserName = Environment.MachineName + @"\" + Environment.UserName;
        private string _dbUserName;

        /// <summary>
        /// Two names are kept, so switching the authentication mode does not lose the name entered
        /// for the other mode. Both getter and setter pick the field by AuthenticationType.
        /// </summary>
        public string UserName
        {
            get => AuthenticationType == Database5dAuthenticationType.AuthWin ? _winUserName : _dbUserName;
            set
            {
                if (AuthenticationType == Database5dAuthenticationType.AuthWin ? Set(ref _winUserName, value) : Set(ref _dbUserName, value))
                {
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        /// <summary>
        /// IsValid checks only the password's length. It is turned into plain text only when a
        /// connection string is built or checked.
        /// </summary>
        private SecureString _password;

        public SecureString Password
        {
            get => _password;
            set
            {
                if (Set(ref _password, value))
                {
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }

        #endregion

        public bool IsValid
        {
            get
            {
                // Without File interop, a server ending in ".sdf" needs no credentials;
                // otherwise a server is required, plus a user name and non-empty password unless
                // Windows authentication is used.
                if (Interop5dType != NormsInteropType.File)
                {
                    if (string.IsNullOrEmpty(Server) || !Server.EndsWith(".sdf"))
                    {
                        // Example: server "db1", AuthDb, user name "sa" and an empty password give
                        // false. The same values with AuthWin give true.
                        return !string.IsNullOrEmpty(Server) &&
                               (AuthenticationType == Database5dAuthenticationType.AuthWin ||
                                !string.IsNullOrEmpty(UserName) && Password?.Length > 0);
                    }
                }

                // With File interop the settings always count as valid.
                return true;
            }
        }

        public ICommand CheckConnectionCommand { get; }

        #region Ctor

        public DbConnectionSettingsViewModel(Database5dType db5dType, string connectionString)
        {
            // DbType is set before parsing, so a Driver entry in the string can override the type
            // passed in.
            DbType = db5dType;
            InitializeFromConnectionString(connectionString);
            // Registers DbConfig5d as the Entity Framework configuration before the check command
            // can create a Database5dContext.
            DbConfiguration.SetConfiguration(new DbConfig5d());
            CheckConnectionCommand = new RelayCommand(o => OnCheckConnection(), o => CanCheckConnection());
        }

        #endregion

        #region Settings Load Save

        public void InitializeFromConnectionString(string connectionString)
        {
            // Null or blank input leaves every default in place, such as AuthDb and port 5432.
            if (string.IsNullOrWhiteSpace(connectionString))
                return;
            var props = connectionString.Split(';');
            foreach (var prop in props)
            {
                // An entry without exactly one '=' is skipped. This includes the empty entry left
                // after a trailing ';'.
                var pair = prop.Split('=');
                if (pair.Length != 2)
                    continue;
                // Keys are trimmed and lower-cased, so "Server" and " SERVER" behave alike.
                // Unlisted keys such as Database are ignored.
                switch (pair.First().Trim().ToLower())
                {
                    case "driver":
                        // ReSharper disable once PossibleNullReferenceException
                        DbType = pair.Last().IndexOf("PostgreSQL", StringComparison.InvariantCultureIgnoreCase) >= 0
                                     ? Database5dType.Postgres
                                     : Database5dType.MsSql;
                        break;
                    case "server":
                        Server = pair.Last().Trim();
                        break;
                    case "integrated security":
                        // The current name is read before the mode changes, because UserName then
                        // points at the other field. It is copied across so a Uid parsed earlier
                        // survives. Example: "Uid=bob;Integrated Security=true" ends with AuthWin
                        // and UserName "bob". An empty name leaves the other field as it was.
                        var name = UserName;
                        AuthenticationType = pair.Last().Trim().ToLower() == "true"
                                                 ? Database5dAuthenticationType.AuthWin
                                                 : Database5dAuthenticationType.AuthDb;
                        if (!string.IsNullOrEmpty(name))
                            UserName = name;
                        break;
                    case "uid":
                        UserName = pair.Last().Trim();
                        break;
                    case "port":
                        // A value that is not a number, for example "Port=abc", falls back to
                        // 5432.
                        Port = int.TryParse(pair.Last().Trim(), out var port) ? port : 5432;
                        break;
                    case "pwd":
                    case "password":
                        // The value is decrypted with a key built from the machine and user names,
                        // the same key GetConnectionString encrypts with. It is then copied into a
                        // new SecureString one character at a time.
                        Password = new SecureString();
                        var pwd = StringEncryptor.Decrypt(pair.Last().Trim(), Environment.MachineName + " # " + Environment.UserName);
                        for (int i = 0; i < pwd.Length; i++)
                        {
                            Password.AppendChar(pwd[i]);
                        }

                        break;
                }
            }
        }

        public string GetConnectionString(out string encrPwd)
        {
            // The password never goes into the returned string. For database authentication it
            // comes back encrypted through encrPwd; with Windows authentication encrPwd stays
            // null.
            encrPwd = null;
            var cs = new StringBuilder();
            cs.Append($"Server={Server};");
            if (DbType == Database5dType.Postgres)
                cs.Append($"Port={Port};");

            // The database name is always the Database5dName constant, whatever name the parsed
            // string held.
            cs.Append($"Database={Database5dConstants.Database5dName};");
            cs.Append($"Uid={UserName};");
            if (AuthenticationType == Database5dAuthenticationType.AuthWin)
            {
                cs.Append("Integrated Security=true;");
            }
            else
            {
                // NetworkCredential turns the SecureString into plain text so it can be encrypted.
                var cred = new NetworkCredential(string.Empty, Password);
                encrPwd = StringEncryptor.Encrypt(cred.Password, Environment.MachineName + " # " + Environment.UserName);
            }

            return cs.ToString();
        }

        #endregion

        #region Async Servers load

        private void LoadServersAsync()
        {
            // PostgreSQL servers are not discovered. The list gets only localhost, and loading
            // ends synchronously.
            if (DbType == Database5dType.MsSql)
            {
                LoadMsSqlServersAsync();
                return;
            }

            _postgreSqlServers.Add("localhost");
            ServersLoading = false;
        }

        private void LoadMsSqlServersAsync()
        {
            var worker = new System.ComponentModel.BackgroundWorker();
            // Network discovery of SQL Server instances runs on a worker thread; the results are
            // added in the completion handler. A failed discovery adds none.
            worker.DoWork += (sender, e) => { e.Result = GetSqlServers().OrderBy(r => r).ToArray(); };
            // BackgroundWorker raises RunWorkerCompleted through the synchronization context
            // captured by RunWorkerAsync. When the worker is started from the UI thread, the
            // collection is therefore filled on that thread.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                foreach (var server in e.Error == null ? (string[])e.Result : new string[0])
                {
                    _msSqlServers.Add(server);
                }

                ServersLoading = false;
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Lists the SQL Server instances SMO can see on the network and takes each row's Name
        /// column.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> GetSqlServers()
            => SmoApplication.EnumAvailableSqlServers().AsEnumerable().Select(r => r["Name"].ToString());

        #endregion

        #region Commands

        private void OnCheckConnection()
        {
            var connected = false;
            try
            {
                // The plain password is added only to this local string, for this check.
                var cs = GetConnectionString(out var encrPwd);
                if (!string.IsNullOrEmpty(encrPwd))
                {
                    cs += (cs.EndsWith(";") ? string.Empty : ";") + "password=" + StringEncryptor.Decrypt(encrPwd, Environment.MachineName + " # " + Environment.UserName);
                }

                // Any exception while building the string, decrypting or opening the context is
                // logged and treated as a failed connection.
                using (var db = new Database5dContext(cs, DbType, Constants.ContextKey))
                {
                    // Database.Exists looks for the database named in the string. A reachable
                    // server without that database also counts as a failure.
                    connected = db.Database.Exists();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Db connection error");
            }

            // Shows a success message, or a warning asking the user to check the settings. Both
            // boxes are titled with the product name.
            if (connected)
            {
                MessageBox.Show("Успешное подключение к БД!", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Не удалось подключиться к базе данных!\nПроверьте настройки подключения", Constants.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private bool CanCheckConnection()
        {
            // Checking is disabled for File interop even though IsValid is then true.
            return Interop5dType != NormsInteropType.File && IsValid;
        }

        #endregion
    }
}
