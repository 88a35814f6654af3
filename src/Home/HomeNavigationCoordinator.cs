/*
 * Routes Home-level navigation from other pages through one shared instance. ShowSettingsAccount
 * and ShowSettingsQuickEcho record a pending settings focus and raise NavigationRequested for the
 * Settings tab. The focus stays pending until ConsumePendingSettingsFocus takes it, so a listener
 * that subscribes late can still read PendingSettingsFocus.
 */
using System;

namespace PeldeNor.Home
{
    /// <summary>
    /// 顶层导航协调者——Windows 端对标 macOS 的 `AppDelegate.presentSettings(focus:)`。
    /// 其它页（QuickEcho/账户）通过单例发起 Home 级导航，与 Home 生命周期解耦。
    /// PendingSettingsFocus 只读暴露，挂起的聚焦目标由 ConsumePendingSettingsFocus 取走。
    /// </summary>
    public sealed class HomeNavigationCoordinator
    {
        public static HomeNavigationCoordinator Shared { get; } = new HomeNavigationCoordinator();

        public event EventHandler<HomeNavigationRequest>? NavigationRequested;

        private HomeSettingsFocusTarget? _pendingSettingsFocus;

        public HomeSettingsFocusTarget? PendingSettingsFocus => _pendingSettingsFocus;

        public void ShowSettingsAccount() => ShowSettings(HomeSettingsFocusTarget.Account);

        public void ShowSettingsQuickEcho() => ShowSettings(HomeSettingsFocusTarget.QuickEcho);

        private void ShowSettings(HomeSettingsFocusTarget target)
        {
            // Stored before the event fires, so handlers that read PendingSettingsFocus already
            // see the new target.
            _pendingSettingsFocus = target;
            NavigationRequested?.Invoke(this, new HomeNavigationRequest(HomeTab.Settings, _pendingSettingsFocus));
        }

        /// <summary>按需清空并返回挂起的设置聚焦（标签由本次请求携带，不依赖外部赋值）。</summary>
        public HomeSettingsFocusTarget? ConsumePendingSettingsFocus()
        {
            var focus = _pendingSettingsFocus;
            // Cleared here so a second call returns null.
            _pendingSettingsFocus = null;
            return focus;
        }
    }

    public sealed record HomeNavigationRequest(HomeTab TargetTab, HomeSettingsFocusTarget? SettingsFocus);
}
