/*
 * Builds the alert sound path from the configured sound name under the assets folder's Sound
 * subfolder, preloads the file into a SoundPlayer, and plays or stops it on Windows only. The
 * constructor calls Init once. PlaySound runs Init again whenever there is no player or it was
 * disposed. The isDisposed flag is shared by Init, Dispose and the player's Disposed event.
 */
using System;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using FrontLightning.Common.Configs;
using FrontLightning.Common.Services.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;

namespace FrontLightning.Common.Services
{
    public class SoundPlayerService : ISoundPlayerService, IDisposable
    {
        /// <summary>
        /// Null until Init finds an existing file; PlaySound and StopSound then do nothing.
        /// </summary>
        private SoundPlayer soundPlayer;
        /// <summary>
        /// Once set, later Init calls reuse this path without re-reading SoundName.
        /// </summary>
        private string soundPath;


        private IFolderConfig config;
        private IFrontLightnSettings frontSettings;
        private readonly ILog logger;
        private bool isDisposed;

        
        public SoundPlayerService(IFrontLightnSettings frontSettings, IFolderConfig config, ILog logger)
        {
            this.frontSettings = frontSettings;
            this.config = config;
            this.logger = logger;
      
            Init();
        }
        
        ~SoundPlayerService()
        {
            Dispose(false);
        }

        private void Init()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }
            
            if (string.IsNullOrWhiteSpace(soundPath))
            {
                if (!string.IsNullOrWhiteSpace(frontSettings?.SoundName))
                {
                    // For example, SoundName "alert.wav" gives PathToAssets/Sound/alert.wav.
                    soundPath = Path.Combine(config.PathToAssets, "Sound", frontSettings?.SoundName);
                }
            }
            
            logger.Info($"Init SoundPlayerService, soundPath = \"{soundPath}\"");

            // File.Exists is false for a null path, so an empty sound name also stops here.
            if (!File.Exists(soundPath))
            {
                return;
            }
            
            // Cleared so a player rebuilt after Dispose is accepted again.
            isDisposed = false;
            
            soundPlayer = new SoundPlayer(soundPath);
            soundPlayer.Disposed += SoundPlayerOnDisposed;
            
            // Load reads the file synchronously, which lets the IsLoadCompleted checks pass.
            soundPlayer?.Load();
        }

        public void PlaySound()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }
            
            StopSound();

            logger.Info($"Play sound, soundPath = \"{soundPath}\"");

            // Retries setup if the file was missing earlier or the player was disposed.
            if (soundPlayer == null || isDisposed)
            {
                Init();
            }

            if (soundPlayer != null && !isDisposed && soundPlayer.IsLoadCompleted)
            {
                soundPlayer.Play();
            }
        }

        public void StopSound()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }
            
            logger.Info($"Stop sound, soundPath = \"{soundPath}\"");
            
            if (soundPlayer == null || isDisposed)
            {
                return;
            }
      
            if (soundPlayer != null && !isDisposed && soundPlayer.IsLoadCompleted)
            {
                soundPlayer?.Stop();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            logger.Info("Dispose sound player");
            if (isDisposed)
            {
                return;
            }
            if (disposing)
            {
                // The finalizer passes false, so then only the flag is set.
                soundPlayer?.Dispose();
            }
            isDisposed = true;
        }

        /// <summary>
        /// Keeps the flag correct when the player is disposed elsewhere, so PlaySound rebuilds it.
        /// </summary>
        private void SoundPlayerOnDisposed(object sender, EventArgs e)
        {
            isDisposed = true;
        }
    }
}
