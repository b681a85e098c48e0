/*
 * Maps a window's process name and title to a document group and document name, using
 * tab-separated rule files from a local and a common directory. The rules from both files are
 * parsed once and cached, local rules first; a watcher on the local file clears that cache, so the
 * next lookup parses both files again. GetDocument runs under one lock: it first asks the
 * recent-file cache, then tries each rule for the process in order and stops at the first rule
 * that yields a non-empty group. When the jump-list retriever is enabled, the file path it finds
 * replaces the rule's document name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

#pragma warning disable 1591

namespace Plugins.CustomTitle {
	[DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
	public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable {
		#region Private Fields

		/// <summary>
		/// Guards _cachedRules and the watcher, which GetDocument, the watcher's Changed event and
		/// Dispose all touch.
		/// </summary>
		private readonly object _lock = new object();
		private readonly string _commonRulesDir;
		private readonly string _localRulesDir;
		private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
		private readonly RecentFileCache _recentFileCache;
		private CustomTitleFileWatcher _customTitleFileWatcher;
		private string _commonRulesFilePath;
		private string _localRulesFilePath;
		/// <summary>
		/// A null value means the rules must be parsed again on the next access.
		/// </summary>
		private TitleRule[] _cachedRules;

		#endregion

		#region Private properties

		private string _LocalRulesFilePath {
			get {
				// The field is assigned before _CreateFileWatcher runs because that method reads
				// this property again; assigning it afterwards would recurse without end.
				if (_localRulesFilePath == null) {
					_localRulesFilePath = GetLocalRulesFilePath();
					_CreateFileWatcher();
				}
				return _localRulesFilePath;
			}
		}

		private string _CommonRulesFilePath {
			get {
				if (_commonRulesFilePath == null)
					_commonRulesFilePath = GetCommonRulesFilePath();
				return _commonRulesFilePath;
			}
		}

		private TitleRule[] _Rules {
			get {
				if (_cachedRules == null)
					_cachedRules = _Parse(_LocalRulesFilePath).Union(_Parse(_CommonRulesFilePath)).ToArray();
				return _cachedRules;
			}
		}

		#endregion

		#region ctor

		public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever) {
			_commonRulesDir = commonRulesDir;
			_localRulesDir = localRulesDir;
			_jumpListRecentFileRetriever = jumpListRecentFileRetriever;
			_recentFileCache = new RecentFileCache();
		}

		#endregion

		#region Public methods

		public string GetCommonRulesFilePath() {
			return Path.Combine(_commonRulesDir, "CommonCustomTitles.txt");
		}

		public string GetLocalRulesFilePath() {
			return Path.Combine(_localRulesDir, "CustomTitles.txt");
		}

		#endregion

		#region IDocumentRetreiver Members

		public DocumentInfo GetDocument(ApplicationInfo application) {
			DocumentInfo retVal = null;

			lock (_lock) {
				if (_Rules == null)
					return null;

				// A cached result for this application is returned before any regex work is done.
				var documentInfo = _recentFileCache.GetOrClearFromCache(application);
				if (documentInfo != null)
					return documentInfo;

				var rules = _Rules.Where(r => String.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase));
				foreach (var rule in rules) {

					string group = "";
					if (rule.TitleReplacement != null) {
						// With a replacement, the group is the whole title with each match
						// substituted, and a rule that doesn't match is skipped.
						if (!TryReplaceByTokens(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out group))
							continue;
					} else {
						var matchGroup = Regex.Match(application.WindowTitle, rule.TitlePattern);
						if (matchGroup.Success && matchGroup.Groups.Count >= 2) {
							// The first trimmed non-empty capture wins: for "(.*) - (Word)" on " -
							// Word", group 1 is empty, so "Word" is used.
							for (var i = 1; i < matchGroup.Groups.Count; ++i) {
								group = matchGroup.Groups[i].ToString().Trim();
								if (!String.IsNullOrEmpty(group)) break;
							}
						}
					}

					string name = "";
					// With no document pattern, the document name defaults to the group.
					if (rule.DocumentPattern == null) {
						name = group;
					} else if (rule.DocumentReplacement != null) {
						if (!TryReplaceByTokens(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out name))
							continue;
					} else {
						var matchName = Regex.Match(application.WindowTitle, rule.DocumentPattern);
						if (matchName.Success && matchName.Groups.Count >= 2) {
							for (var i = 1; i < matchName.Groups.Count; ++i) {
								name = matchName.Groups[i].ToString().Trim();
								if (!String.IsNullOrEmpty(name)) break;
							}
						}
					}

					if (!String.IsNullOrEmpty(group)) {
						if (_jumpListRecentFileRetriever.IsEnabled) {
							// ProcessId must have a value here; reading .Value on an empty
							// nullable throws.
							var (jumpListFilePath, exceeded) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(group, application.ProcessId!.Value);
							var jumpListDocInfo = new DocumentInfo {
								DocumentGroupName = group,
								DocumentName = jumpListFilePath ?? name,
								DocumentType = DocumentType.File
							};
							if (exceeded) {
								// A result is cached only when the retriever reports exceeded and
								// either a path was found or the retry check passes; otherwise the
								// next call asks the jump list again.
								if (jumpListFilePath != null || _recentFileCache.CheckJumpListFileRetryExceeded(true)) {
									_recentFileCache.Cache(application, jumpListDocInfo);
								}
							}
							retVal = jumpListDocInfo;
						} else {
							retVal = new DocumentInfo {
								DocumentGroupName = group,
								DocumentName = name,
								DocumentType = DocumentType.File
							};
							// Without the jump list, every match is cached.
							_recentFileCache.Cache(application, retVal);
						}
						// A rule whose group comes out empty lets the loop go on to the next rule.
						break;
					}
				}
			}

			return retVal;
		}

		private bool TryReplaceByTokens(string input, string pattern, string token, out string replaced) {
			var replaceCounter = 0;
			// The evaluator counts matches, so a pattern that doesn't match the title returns
			// false. Match.Result expands substitutions: "(.*) - Notepad" with "$1" turns "a.txt -
			// Notepad" into "a.txt".
			replaced = Regex.Replace(input, pattern, m => {
				replaceCounter++;
				return m.Result(token);
			});
			return replaceCounter > 0;
		}
		#endregion

		public void Dispose() {
			lock (_lock) {
				_RemoveFileWatcher();
			}
		}

		#region Private methods
		private void _CreateFileWatcher() {
			try {
				// Clearing any previous watcher first means no more than one handler stays
				// subscribed.
				_RemoveFileWatcher();
				_customTitleFileWatcher = new CustomTitleFileWatcher(_LocalRulesFilePath);
				_customTitleFileWatcher.Changed += _CustomTitleFileWatcher_Changed;
				_customTitleFileWatcher.Start();
			} catch (Exception ex) {
				ApplicationLog.WriteError(ex);
			}
		}

		private void _RemoveFileWatcher() {
			if (_customTitleFileWatcher == null) {
				return;
			}

			// Does nothing when no watcher exists, so repeated calls to Dispose do no harm.
			_customTitleFileWatcher.Stop();
			_customTitleFileWatcher.Changed -= _CustomTitleFileWatcher_Changed;
			_customTitleFileWatcher = null;
		}

		private void _CustomTitleFileWatcher_Changed(object sender, EventArgs e) {
			lock (_lock) {
				// Only the local file is watched, so edits to the common file are picked up only
				// after the local file changes.
				_cachedRules = null;
			}
		}

		private static TitleRule[] _Parse(string rulesFile) {
			try {
				var content = "";
				IOHelper.PerformIOActionWithRetry(
					() => {
						// A missing file leaves content empty, which yields no rules.
						if (File.Exists(rulesFile))
							content = File.ReadAllText(rulesFile, Encoding.UTF8);
					});

				return content
					.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
					.Where(l => !l.StartsWith("#") && l.IndexOfAny(new[] { '\t' }) > 0)
					.Select(l => {
						var columns = l.Split('\t');
						return new TitleRule {
							ProcessName = columns[0].Trim(),
							TitlePattern = columns[1].Trim(),
							DocumentPattern = GetTrimmedPart(columns, 2),
							TitleReplacement = GetTrimmedPart(columns, 4),
							DocumentReplacement = GetTrimmedPart(columns, 3)
						};
					})
					.ToArray();
			} catch (Exception ex) {
				ApplicationLog.WriteError(ex);
				// Any read or parse error is logged and gives no rules instead of failing the
				// lookup.
				return new TitleRule[0];
			}
		}

		/// <summary>
		/// Returns null for a missing column or one that is blank after trimming, so empty columns
		/// act as if they were absent.
		/// </summary>
		internal static string GetTrimmedPart(string[] arr, int i) => arr.Length <= i ? null : arr[i]?.Trim() is { Length: > 0 } s ? s : null;
		#endregion
		private class TitleRule {
			public string ProcessName { get; set; }
			public string TitlePattern { get; set; }
			public string DocumentPattern { get; set; }
			public string TitleReplacement { get; set; }
			public string DocumentReplacement { get; set; }
		}
	}
}
