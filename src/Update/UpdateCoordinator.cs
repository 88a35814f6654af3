/*
 * Checks a Velopack update feed, downloads any newer release and restarts into it. If the update
 * manager cannot be built, the constructor leaves it null and both public methods do nothing.
 * Otherwise a semaphore lets only one check-download-apply pass run at a time, whether a caller
 * starts it or the background loop does. That loop calls CheckAndApplyAsync after one hour and
 * then every six hours until its token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace PeldeNor.Update
{
    public sealed class UpdateCoordinator
    {
        private readonly UpdateManager _manager;
        private readonly SemaphoreSlim _checkLock = new(1, 1);

        public UpdateCoordinator(string? appcastUrl = null)
        {
            var url = appcastUrl ?? "https://updates.vendor.example/windows/";
            try
            {
                _manager = new UpdateManager(
                    new SimpleWebSource(url),
                    null,
                    null);
                Util.Logger.Info($"update_coordinator_init source={url}");
            }
            catch (Exception ex)
            {
                // velopack package 尚未接入时不阻塞主 app 启动。
                Util.Logger.Warn($"update_coordinator_init_skipped (velopack package not installed yet) err={ex.Message}");
                // null! keeps the non-nullable field assignable; the null checks at the top of
                // both public methods rely on this value.
                _manager = null!;
            }
        }

        public async Task<UpdateCheckOutcome> CheckAndApplyAsync(CancellationToken ct = default)
        {
            if (_manager == null)
            {
                return UpdateCheckOutcome.NotManaged;
            }
            // The wait happens outside the try, so a cancelled wait throws to the caller without
            // running the finally's Release for a slot that was never taken.
            await _checkLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                Util.Logger.Info("update_check_start");
                var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
                // A null result from CheckForUpdatesAsync means the feed has no newer release.
                if (info is null)
                {
                    Util.Logger.Info("update_check_up_to_date");
                    return UpdateCheckOutcome.UpToDate;
                }
                Util.Logger.Info($"update_found target_version={info.TargetFullRelease.Version}");
                await _manager.DownloadUpdatesAsync(info).ConfigureAwait(false);
                Util.Logger.Info("update_downloaded · applying and restarting...");
                _manager.ApplyUpdatesAndRestart(info);
                // ApplyUpdatesAndRestart 通常不返回 — Velopack 接管进程重启
                return UpdateCheckOutcome.AppliedRestarting;
            }
            catch (Exception ex)
            {
                // Any failure in check, download or apply is logged and returned as Error rather
                // than thrown, so the background loop keeps going.
                Util.Logger.Error("update_check_failed err=" + ex.Message);
                return UpdateCheckOutcome.Error;
            }
            finally
            {
                _checkLock.Release();
            }
        }

        public void StartBackgroundSchedule(CancellationToken ct)
        {
            if (_manager == null)
            {
                return;
            }
            // 首次延迟 1 小时, 之后每 6 小时检查一次。
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromHours(1), ct).ConfigureAwait(false);
                    while (!ct.IsCancellationRequested)
                    {
                        // The outcome is ignored here because every failure is already logged
                        // inside.
                        await CheckAndApplyAsync(ct).ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromHours(6), ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // 关停路径: 调用方取消后台任务, 静默结束。
                }
                catch (Exception ex)
                {
                    Util.Logger.Error("update_background_schedule_crashed err=" + ex.Message);
                }
            }, ct);
        }
    }
}
