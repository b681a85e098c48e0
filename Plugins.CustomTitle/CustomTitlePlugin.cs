/*
 * Sets up custom title tracking when the plugin is constructed. It turns the jump-list retriever
 * on or off from a settings snapshot, then moves a rules file from the app data directory to the
 * path given by the title retriever. It writes the embedded default rules when no file is left
 * there, and then follows later settings changes. Dispose ends that subscription and disposes the
 * title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
  /// <summary>
  /// Main plugin class which configures service and jump-list recent file retriever
  /// </summary>
  [Plugin]
  public class CustomTitlePlugin : IDisposable
  {
    private readonly IDisposable _appSettingsSubscription;
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;

    /// <summary>
    /// Main constructor
    /// </summary>
    /// <param name="appSettings"></param>
    /// <param name="jumpListRecentFileRetriever"></param>
    /// <param name="customTitleRetreiver"></param>
    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
      _customTitleRetreiver = customTitleRetreiver;
      _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
      var appConfig = appSettings.GetSnapshot();
      // Applied once from the snapshot before subscribing, so the retriever has its state even if
      // no change event is ever raised.
      ConfigureFromAppSettings(appConfig);

      var appDataDir = appConfig.DataDir();
      var oldRulesFile = Path.Combine(appDataDir, "ApplicationTitleRules.json");
      var newRulesFile = _customTitleRetreiver.GetLocalRulesFilePath();
      // Migration runs before CleanRules, so a moved user file is kept and the default is written
      // only when no rules file exists afterwards.
      MigrateRules(oldRulesFile, newRulesFile);
      CleanRules(newRulesFile);

      // Kept so Dispose can stop further callbacks.
      _appSettingsSubscription = appSettings.SafeSubscribe(ConfigureFromAppSettings);
    }

    private void ConfigureFromAppSettings(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
      // A missing or null setting counts as disabled.
      var isJumpListPluginEnabled = appSettingsSnapshot.Get<bool?>(PluginConstants.JumpListPluginEnabledSettingKey) ?? false;
      _jumpListRecentFileRetriever.SetIsEnabled(isJumpListPluginEnabled);
    }

    private void MigrateRules(string oldRulesFile, string newRulesFile)
    {
      try
      {
        if (!File.Exists(oldRulesFile))
          return;

        // An old file that matches the embedded default holds no edits, so it is deleted rather
        // than moved.
        if (File.ReadAllText(oldRulesFile) == Resource.Text)
        {
          File.Delete(oldRulesFile);
          return;
        }

        // If the new file exists and differs from the default, nothing is moved and the old file
        // stays where it is.
        if (File.Exists(newRulesFile))
        {
          if (File.ReadAllText(newRulesFile) == Resource.Text)
          {
            File.Delete(newRulesFile);
            File.Move(oldRulesFile, newRulesFile);
          }
        }
        else
        {
          MakeSureDirectoryExists(newRulesFile);
          File.Move(oldRulesFile, newRulesFile);
        }
      }
      catch (Exception e)
      {
        // Failures are only logged, so the constructor still goes on to CleanRules and the
        // subscription.
        ApplicationLog.WriteError(e);
      }
    }

    private void CleanRules(string newRulesFile)
    {
      try
      {
        // An existing rules file is never overwritten.
        if (File.Exists(newRulesFile))
          return;

        MakeSureDirectoryExists(newRulesFile);
        File.WriteAllText(newRulesFile, Resource.Text);
        ApplicationLog.WriteInfo("Created rules file {0}", newRulesFile);
      }
      catch (Exception e)
      {
        ApplicationLog.WriteError(e);
      }
    }

    private static void MakeSureDirectoryExists(string filePath)
    {
      var directoryPath = Path.GetDirectoryName(filePath);
      // GetDirectoryName gives null for a root path, in which case no directory is created.
      if (directoryPath != null && !Directory.Exists(directoryPath))
      {
        Directory.CreateDirectory(directoryPath);
      }
    }

    /// <inheritdoc />
    public void Dispose()
    {
      _appSettingsSubscription.Dispose();
      _customTitleRetreiver.Dispose();
    }
  }
}
