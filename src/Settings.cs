/*
 * Holds the application's replay paths, stats visibility and main window size, backed by the
 * generated Properties.Settings store. The property setters copy each value into that store but do
 * not persist it; SaveSettings does that. LoadSettings must run before the other members are read.
 * It migrates settings from a previous version of the application once, fills the fields, derives
 * the game's Demos path and the metadata file path, and creates the Demos folder when needed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace RocketLeagueReplayManager
{
    public class Settings
    {
        public string _replayStorageDirectory;
        public string replayStorageDirectory
        {
            get
            {
                return _replayStorageDirectory;
            }

            set
            {
                this._replayStorageDirectory = value;
                RocketLeagueReplayManager.Properties.Settings.Default.ReplayStorageDirectory = value;
            }
        }
        public string replayGameDirectory;
        public string replayBackupExtension;

        public string metaDataFilename;

        public bool _statsVisible;
        public bool statsVisible
        {
            get
            {
                return _statsVisible;
            }
            set
            {
                _statsVisible = value;
                RocketLeagueReplayManager.Properties.Settings.Default.StatsVisible = value;
            }
        }

        public Size _mainFormSize;
        public Size mainFormSize
        {
            get
            {
                return _mainFormSize;
            }
            set
            {
                _mainFormSize = value;
                RocketLeagueReplayManager.Properties.Settings.Default.MainFormSize = value;
            }
        }

        public void LoadSettings()
        {
            if (Properties.Settings.Default.UpgradeRequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpgradeRequired = false;
                Properties.Settings.Default.Save();               
            }
            // Assigned to the backing field so that a stored value is not written straight back to
            // the store.
            _replayStorageDirectory = Properties.Settings.Default.ReplayStorageDirectory;
            if (String.IsNullOrWhiteSpace(replayStorageDirectory))
            {
                // A blank stored value is replaced through the property setter, so the default
                // also goes into the store. The default is a Replays folder in the parent of the
                // per-user local app data path.
                replayStorageDirectory =  Path.Combine(Directory.GetParent(Application.LocalUserAppDataPath).FullName, "Replays");
            }

            replayGameDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"my games\Rocket League\TAGame\Demos");
            replayBackupExtension = ".backup";

            // Built from the storage directory chosen above, so it must come after the default for
            // a blank path.
            metaDataFilename = Path.Combine(replayStorageDirectory, "metaDeta.xml");

            CreateMissingDemosDirectory(replayGameDirectory);
            _statsVisible = Properties.Settings.Default.StatsVisible;
            _mainFormSize = Properties.Settings.Default.MainFormSize;
        }

        /// <summary>
        /// Creates the Demos folder only when its parent already exists, so nothing is made when
        /// the game's folder is absent. A failure is reported by message box.
        /// </summary>
        public void CreateMissingDemosDirectory(string demosPath)
        {
            string gameDirectory = Directory.GetParent(demosPath).FullName;
            if (Directory.Exists(demosPath) == false && Directory.Exists(gameDirectory))
            {
                try
                {
                    Directory.CreateDirectory(demosPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unable to create missing Demos directory in: " + gameDirectory);
                }
            }
        }

        /// <summary>
        /// Persists every value that the setters and LoadSettings have put into the store.
        /// </summary>
        public void SaveSettings()
        {
            Properties.Settings.Default.Save();
        }
    }
}
