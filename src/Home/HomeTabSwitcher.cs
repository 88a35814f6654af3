using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;
using System.IO.IsolatedStorage;

namespace PeldeNor.Home
{
    /// <summary>
    /// Home Tab 互斥真相源。
    ///
    /// 本类只持有"当前 Tab"这一个标量——永远互斥，多个 Tab 不可能同时为选中状态。
    /// HomeShellView 只按 <see cref="CurrentTab"/> 机械地切换各页的 Visibility。
    ///
    /// 持久化契约：
    ///   * 构造时通过 load 读取上次选中的 Tab
    ///   * 每次真实切换时通过 save 落盘
    /// 缺省使用 IsolatedStorage 持久化，单测可注入 stub。
    /// </summary>
    public sealed class HomeTabSwitcher : INotifyPropertyChanged
    {
        // -----------------------------------------------------------------
        // 持久化契约
        // -----------------------------------------------------------------
        // 存储位置：IsolatedStorage 的 assembly scope。
        // 文件名 = "home.selected.tab"。
        // value = HomeTabWire.LogName 返回值（calendar/notes/…），枚举改名不影响
        // 已落盘的协议串。读失败就按"无状态"处理 = 默认值（Calendar）。
        // -----------------------------------------------------------------
        private const string PersistFileName = "home.selected.tab";
        /// <summary>
        /// Called only on a real tab change, never at construction.
        /// </summary>
        private readonly Action<HomeTab> _save;
        private HomeTab _currentTab;

        /// <summary>load/save 可注入；缺省时使用 IsolatedStorage 实现。</summary>
        public HomeTabSwitcher(Func<string?>? load = null, Action<HomeTab>? save = null)
        {
            _save = save ?? SaveToStorage;
            // A missing, unreadable or unknown stored name yields null, which falls back to
            // Calendar; the loaded value is not saved back.
            _currentTab = HomeTabWire.FromLogName((load ?? LoadFromStorage)()) ?? HomeTab.Calendar;
        }

        /// <summary>唯一状态位。set 通过 <see cref="Switch"/> 走，防止外部绕过。</summary>
        public HomeTab CurrentTab
        {
            get => _currentTab;
            // The setter routes through Switch so the TwoWay ListBox binding also persists and
            // notifies.
            set => Switch(value);
        }

        /// <summary>
        /// 切换到一个新 Tab。**同标签幂等跳过**——如果 <paramref name="tab"/>
        /// 等于当前 Tab，不落盘、不触发 PropertyChanged。
        /// 只有真实转换才会落盘一次并通知 <see cref="CurrentTab"/> 变化。
        /// </summary>
        public void Switch(HomeTab tab)
        {
            // Skipping equal values also stops a feedback loop with the TwoWay binding raising the
            // same value back.
            if (_currentTab == tab) return;       // 幂等边界
            _currentTab = tab;
            // Saved before notifying, so listeners that read storage see the new tab.
            _save(tab);
            Raise(nameof(CurrentTab));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // -----------------------------------------------------------------
        // 默认磁盘持久化
        // -----------------------------------------------------------------
        private static string? LoadFromStorage()
        {
            try
            {
                using var store = IsolatedStorageFile.GetUserStoreForAssembly();
                // No file means first run; returning null selects the default tab.
                if (!store.FileExists(PersistFileName)) return null;
                using var f = new IsolatedStorageFileStream(PersistFileName, FileMode.Open, store);
                using var r = new StreamReader(f);
                // Trim drops stray whitespace or line breaks so the name still matches a wire
                // name.
                return r.ReadToEnd().Trim();
            }
            catch { return null; }
        }
        private static void SaveToStorage(HomeTab tab)
        {
            try
            {
                using var store = IsolatedStorageFile.GetUserStoreForAssembly();
                // FileMode.Create truncates, so the file only ever holds the latest name.
                using var f = new IsolatedStorageFileStream(PersistFileName, FileMode.Create, store);
                using var w = new StreamWriter(f);
                // Writes the stable wire name, not the enum name, so renaming an enum member does
                // not break stored values.
                w.Write(HomeTabWire.LogName(tab));
            }
            catch { }
        }
    }
}
