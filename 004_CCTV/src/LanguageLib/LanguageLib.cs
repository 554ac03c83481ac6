/*
 * Translates UI strings through a per-language JSON dictionary file kept beside the executable,
 * and applies those translations to WinForms and WPF controls. LanguageCore is shared as one
 * lazily created instance, so the first Instance call fixes the language tag and strictness and
 * later arguments are ignored. Translate looks up a string; when a marker file enables growth, it
 * records unknown strings as identity entries, and FlushDictionary (also run by Dispose) writes
 * them back as re-indented JSON. LanguageWinform walks control fields by reflection and
 * LanguageWpf walks the logical and visual trees, both sending text through Translate.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;

namespace LanguageLib {
	public class LanguageCore : IDisposable
	{
		/// <summary>
		/// True only when a file named ".translation_build_enabled" exists relative to the current
		/// working directory; it gates both recording unknown strings and writing the dictionary
		/// file.
		/// </summary>
		private readonly bool _dictionaryCanGrow;

		private static LanguageCore _coreInstance;
		private static readonly object InstLock = new object();
		/// <summary>
		/// The first call wins: Instance("de") followed by Instance("fr") still returns the German
		/// core.
		/// </summary>
		public static LanguageCore Instance(string languageTag = "", bool strictlyExists = false)
		{
			lock (InstLock)
			{
				return _coreInstance ?? (_coreInstance = new LanguageCore(languageTag: languageTag, strictlyExists: strictlyExists));
			}
		}

		public string LanguageTag { get; private set; }

		private readonly string _dictBasename;
		private IDictionary<string, JToken> _dictionaryBase;
		private JObject _dictionary;

		/// <summary>
		/// Builds the dictionary path from the executable's folder, for example process "App" in
		/// C:\X gives C:\X\App.dict. Without a language tag it starts from "en" and then tries the
		/// first two characters of the "uilanguage" file.
		/// </summary>
		public LanguageCore(string languageTag, bool strictlyExists, string overrideDictionaryName = "") {
			_dictionaryCanGrow = File.Exists(".translation_build_enabled");

			string rootDirPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			_dictBasename = rootDirPath + "\\";
			_dictBasename = string.IsNullOrEmpty(overrideDictionaryName) ? _dictBasename + Process.GetCurrentProcess().ProcessName : _dictBasename + overrideDictionaryName;
			_dictBasename += ".dict";
			// when debugging, '.vshost' is appended to the process name
			_dictBasename = _dictBasename.Replace(".vshost", "");
			LanguageTag = languageTag;
			if (string.IsNullOrEmpty(LanguageTag)) {
				LanguageTag = "en";
				Netlib2.NetlibException.ExecuteNoException(() => LanguageTag = File.ReadAllText(rootDirPath + "\\uilanguage").Trim().Substring(0, 2));
			}
			LoggerLib.LoggerCorewrap._Log($"LanguageLib: '{LanguageTag}' language tag was assigned");
			ReadTranslateFile(strictlyExists);
		}

		public void Dispose() {
			FlushDictionary();
		}

		/// <summary>
		/// A missing file, bad JSON or a non-object language entry throws inside the try; with
		/// strictlyExists the exception propagates, otherwise empty objects are substituted. A
		/// missing language key yields null, so _dictionary also becomes an empty JObject.
		/// </summary>
		private void ReadTranslateFile(bool strictlyExists) {
			try {
				_dictionaryBase = JObject.Parse(File.ReadAllText(_dictBasename));
				_dictionary = (JObject) _dictionaryBase[this.LanguageTag];
			} catch {
				if (strictlyExists) {
					throw;
				}
			}

			if (_dictionaryBase == null) {
				_dictionaryBase = new JObject();
			}
			if (_dictionary != null) {
				return;
			}

			_dictionary = new JObject();
		}

		/// <summary>
		/// Replaces only this language's entry and rewrites the whole file, so entries for other
		/// languages read at startup are kept.
		/// </summary>
		public void FlushDictionary() {
			if (!_dictionaryCanGrow) {
				return;
			}

			_dictionaryBase[this.LanguageTag] = _dictionary;
			File.WriteAllText(_dictBasename, FormatJson(_dictionaryBase.ToString()));
		}

		/// <summary>
		/// Re-indents JSON text with four spaces per nesting level. Braces and brackets start new
		/// lines, and a comma at depth 1 (between language entries) adds a blank line. Consecutive
		/// \r\n characters collapse into one line break. Characters between quotes are copied
		/// unchanged because quoted is toggled on each '"'.
		/// </summary>
		public static string FormatJson(string s) {
			string result = "";
			var quoted = false;
			var end = false;
			var indent = 0;
			foreach (var ch in s) {
				if (ch == '\n' || ch == '\r') {
					if (!end) {
						result += "\r\n" + new String(' ', 4*indent);
						end = true;
					}
					continue;
				}
				end = false;

				if (ch == '"') quoted = !quoted;

				if (!quoted) {
					switch (ch) {
						case ',':
							result += ",\r\n" + (indent==1 ? "\r\n" : "") + new String(' ', 4*indent);
							continue;
						case '{':
						case '[':
							result += "\r\n" + new String(' ', 4*indent);
							++indent;
							result += ch + "\r\n" + new String(' ', 4*indent);
							continue;
						case '}':
						case ']':
							--indent;
							result += "\r\n" + new String(' ', 4*indent) + ch;
							continue;
					}
				}

				result += ch.ToString();
			}

			return result;
		}

		/// <summary>
		/// The cast exposes ContainsKey for an exact key match. A found string value comes back as
		/// its text, and a miss returns the source itself. When growth is enabled, a miss is stored
		/// as source→source so a translator can later edit it in the file.
		/// </summary>
		public string Translate(string source) {
			if (((IDictionary<string, JToken>) this._dictionary).ContainsKey(source)) {
				return this._dictionary[source].ToString();
			}

			if (_dictionaryCanGrow) {
				this._dictionary[source] = source;
			}
			return source;
		}
	}

	public static class LanguageCorewrap {
		public static LanguageCore Instance(string languageTag, bool strictlyExists = false) {
			return LanguageCore.Instance(languageTag: languageTag, strictlyExists: strictlyExists);
		}
		public static void Dispose() {
			LanguageCore.Instance().Dispose();
		}
		public static void Flush() {
			LanguageCore.Instance().FlushDictionary();
		}

		/// <summary>
		/// Null or empty strings return at once without creating or touching the shared core.
		/// </summary>
		public static string TR(this string source) {
			if(string.IsNullOrEmpty(source)) {
				return source;
			}

			return LanguageCore.Instance().Translate(source);
		}
	}

	public static class LanguageWinform
	{
		/// <summary>
		/// Translates the control's own Text, then reflects over the instance fields of its runtime
		/// type. A non-null field holding a control with children is processed recursively, which
		/// also translates that control's Text. A childless control, or a ToolStripItem, only has
		/// its Text translated.
		/// </summary>
		public static void ProcessControl(System.Windows.Forms.Control control, LanguageCore translationCore = null)
		{
			translationCore = translationCore ?? LanguageCore.Instance();

			control.Text = translationCore.Translate(control.Text);

			BindingFlags bindFlags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
			FieldInfo[] fields = control.GetType().GetFields(bindFlags);
			foreach (FieldInfo fieldInfo in fields)
			{
				if (fieldInfo.FieldType.IsSubclassOf(typeof(System.Windows.Forms.Control)))
				{
					System.Windows.Forms.Control subControl = (System.Windows.Forms.Control)fieldInfo.GetValue(control);
					if (subControl != null)
					{
						if (subControl.HasChildren)
						{
							ProcessControl(subControl, translationCore);
						}
						else
						{
							subControl.Text = translationCore.Translate(subControl.Text);
						}
					}
				}
				else if (fieldInfo.FieldType.IsSubclassOf(typeof(ToolStripItem)))
				{
					ToolStripItem toolStripItem = (ToolStripItem)fieldInfo.GetValue(control);
					if (toolStripItem != null)
					{
						toolStripItem.Text = translationCore.Translate(toolStripItem.Text);
					}
				}
			}
		}
	}

	public static class LanguageWpf
	{
		/// <summary>
		/// Translates the root, then gathers Window and TextBlock descendants from both the logical
		/// and the visual tree into one list. The Contains checks stop an element found in both
		/// trees from being translated twice.
		/// </summary>
		public static void ProcessControl(Visual element) {
			Translate(element);

			List<Visual> elementsToTranslate = new List<Visual>();
			EnumLogical(element, elementsToTranslate);
			EnumVisual(element, elementsToTranslate);

			foreach (Visual elementToTranslate in elementsToTranslate) {
				Translate(elementToTranslate);
			}
		}

		/// <summary>
		/// Descent stops at each collected element. Logical children that are not
		/// DependencyObjects, such as plain strings, are skipped.
		/// </summary>
		private static void EnumLogical(DependencyObject myVisual, ICollection<Visual> elementsToTranslate) {
			if (myVisual == null) {
				return;
			}

			foreach (object ch in LogicalTreeHelper.GetChildren(myVisual)) {
				if (ch is Window || ch.GetType().IsSubclassOf(typeof(TextBlock)) || ch is TextBlock) {
					if (!elementsToTranslate.Contains((Visual) ch)) {
						elementsToTranslate.Add((Visual) ch);
					}
				} else if (ch.GetType().IsSubclassOf(typeof(DependencyObject))) {
					EnumLogical((DependencyObject) ch, elementsToTranslate);
				}
			}
		}

		private static void EnumVisual(DependencyObject myVisual, ICollection<Visual> elementsToTranslate) {
			if (myVisual == null) {
				return;
			}

			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++) {
				Visual ch = (Visual) VisualTreeHelper.GetChild(myVisual, i);
				if (ch is Window || ch.GetType().IsSubclassOf(typeof(TextBlock)) || ch is TextBlock) {
					if (!elementsToTranslate.Contains(ch)) {
						elementsToTranslate.Add(ch);
					}
				} else if (ch.GetType().IsSubclassOf(typeof(DependencyObject))) {
					EnumVisual(ch, elementsToTranslate);
				}
			}
		}

		/// <summary>
		/// Collects Run elements, including those nested inside Hyperlinks, so each run can be
		/// translated separately.
		/// </summary>
		private static void TranslateInlines(InlineCollection inlines, List<Run> runList) {
			foreach (Inline inline in inlines) {
				Hyperlink hyperlink = inline as Hyperlink;
				if (hyperlink != null) {
					TranslateInlines(hyperlink.Inlines, runList);
				}
				Run run = inline as Run;
				if (run != null && !runList.Contains(run)) {
					runList.Add(run);
				}
			}
		}

		/// <summary>
		/// A TextBlock with inlines is translated run by run, which keeps per-run formatting and
		/// hyperlinks in place. Otherwise its Text is replaced as a whole. A Label's Content is
		/// translated from its ToString form.
		/// </summary>
		private static void Translate(Visual element) {
			if (element == null) return;

			Window window = element as Window;
			if (window != null) {
				window.Title = LanguageCorewrap.TR(window.Title);
			} else if (element.GetType().IsSubclassOf(typeof(TextBlock)) || element is TextBlock) {
				TextBlock textblock = (TextBlock) element;
				if (textblock.Inlines.Count > 0) {
					List<Run> runList = new List<Run>();
					TranslateInlines(textblock.Inlines, runList);
					foreach (Run run in runList) {
						run.Text = LanguageCorewrap.TR(run.Text);
					}
				} else {
					textblock.Text = LanguageCorewrap.TR(textblock.Text);
				}
			} else if (element.GetType().IsSubclassOf(typeof(System.Windows.Controls.Label)) || element is System.Windows.Controls.Label) {
				System.Windows.Controls.Label label = (System.Windows.Controls.Label) element;
				label.Content = LanguageCorewrap.TR(label.Content.ToString());
			}
		}
	}
}
