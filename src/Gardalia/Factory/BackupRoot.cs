using System;
using System.Collections.Generic;
using System.IO;
using Gardalia.Common;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Factory
{
    /// <summary>
    /// A folder chosen for backup. Everything beneath it is backed up except the excluded paths,
    /// and beneath an excluded path, a path that is included again is backed up. The nearest rule
    /// above or at a path decides.
    /// </summary>
    public class BackupRoot : IBackupRoot
    {
        private static readonly char[] _slash = new char[] { System.IO.Path.DirectorySeparatorChar };

        // path -> true for an inclusion, false for an exclusion
        private readonly SortedDictionary<string, bool> _rules = new SortedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly string _path;

        public BackupRoot(string path)
        {
            _path = path.TrimEnd(_slash);
        }

        public BackupRoot(GardaliaFileData fileData)
            : this(fileData.FullDataPath)
        {
            MetaData = fileData;
            Hidden = fileData.Hidden;
        }

        public string Path { get { return _path; } }
        public bool Hidden { get; set; }
        public GardaliaFileData MetaData { get; set; }

        public BackupRoot Clone()
        {
            BackupRoot clone = new BackupRoot(_path) { Hidden = Hidden, MetaData = MetaData };
            lock (_rules)
                foreach (KeyValuePair<string, bool> rule in _rules)
                    clone._rules.Add(rule.Key, rule.Value);
            return clone;
        }

        /// <summary>
        /// Takes the rules of another root: with replace, they become this root's rules; otherwise
        /// they are added to them (the other root lies beneath this one or at the same path).
        /// </summary>
        public void Merge(BackupRoot other, bool replace)
        {
            if (other == null) return;
            Dictionary<string, bool> theirs;
            lock (other._rules) theirs = new Dictionary<string, bool>(other._rules, StringComparer.OrdinalIgnoreCase);
            lock (_rules)
            {
                if (replace) _rules.Clear();
                foreach (KeyValuePair<string, bool> rule in theirs)
                    if (PathUtils.IsSubPath(_path, rule.Key))
                        _rules[rule.Key] = rule.Value;
            }
            if (replace) Hidden = other.Hidden;
        }

        /// <summary>
        /// Backs up the path again; false when the path is not beneath this root.
        /// </summary>
        public bool IncludePath(string path)
        {
            return SetRule(path.TrimEnd(_slash), true);
        }

        /// <summary>
        /// Leaves the path out of the backup; false when the path is not beneath this root.
        /// </summary>
        public bool ExcludePath(string path)
        {
            return SetRule(path.TrimEnd(_slash), false);
        }

        private bool SetRule(string path, bool include)
        {
            if (!PathUtils.IsSubPath(_path, path)) return false;
            lock (_rules)
            {
                // Rules beneath the path are replaced by the new one.
                List<string> beneath = new List<string>();
                foreach (string rule in _rules.Keys)
                    if (PathUtils.IsSubPathOrSelf(path, rule)) beneath.Add(rule);
                foreach (string rule in beneath) _rules.Remove(rule);
                // A rule that only repeats what the path inherits is not kept.
                if (IsExcludedNoLock(path) != !include) return true;
                _rules[path] = include;
            }
            return true;
        }

        public bool IsPathExcluded(string path, bool isDirectory)
        {
            lock (_rules) return IsExcludedNoLock(path.TrimEnd(_slash));
        }

        private bool IsExcludedNoLock(string path)
        {
            string nearest = null;
            foreach (string rule in _rules.Keys)
                if (PathUtils.IsSubPathOrSelf(rule, path) && (nearest == null || rule.Length > nearest.Length))
                    nearest = rule;
            return nearest != null && !_rules[nearest];
        }

        /// <summary>
        /// True when something beneath the path is left out.
        /// </summary>
        public bool PathHasExclusions(string path)
        {
            return HasRuleBeneath(path.TrimEnd(_slash), false);
        }

        /// <summary>
        /// True when something beneath the path is taken back in.
        /// </summary>
        public bool PathHasInclusions(string path)
        {
            return HasRuleBeneath(path.TrimEnd(_slash), true);
        }

        private bool HasRuleBeneath(string path, bool include)
        {
            lock (_rules)
                foreach (KeyValuePair<string, bool> rule in _rules)
                    if (rule.Value == include && PathUtils.IsSubPath(path, rule.Key))
                        return true;
            return false;
        }

        /// <summary>
        /// Reads the rules, one a line: '+' or '-' and the path.
        /// </summary>
        public void LoadExclusions(string filename)
        {
            lock (_rules)
            {
                _rules.Clear();
                if (!System.IO.File.Exists(filename)) return;
                foreach (string line in System.IO.File.ReadAllLines(filename))
                    if (line.Length > 1 && (line[0] == '+' || line[0] == '-'))
                        _rules[line.Substring(1)] = line[0] == '+';
            }
        }

        public void SaveExclusions(string filename)
        {
            List<string> lines = new List<string>();
            lock (_rules)
                foreach (KeyValuePair<string, bool> rule in _rules)
                    lines.Add((rule.Value ? "+" : "-") + rule.Key);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filename));
            System.IO.File.WriteAllLines(filename, lines.ToArray());
        }

        /// <summary>
        /// Two roots are equal when they have the same path, visibility and rules.
        /// </summary>
        public override bool Equals(object obj)
        {
            BackupRoot other = obj as BackupRoot;
            if (other == null || !string.Equals(other._path, _path, StringComparison.OrdinalIgnoreCase) || other.Hidden != Hidden)
                return false;
            lock (_rules)
                lock (other._rules)
                {
                    if (other._rules.Count != _rules.Count) return false;
                    foreach (KeyValuePair<string, bool> rule in _rules)
                    {
                        bool theirs;
                        if (!other._rules.TryGetValue(rule.Key, out theirs) || theirs != rule.Value) return false;
                    }
                }
            return true;
        }

        public override int GetHashCode()
        {
            return _path.ToLowerInvariant().GetHashCode();
        }
    }
}
