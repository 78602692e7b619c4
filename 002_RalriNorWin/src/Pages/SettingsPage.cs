/*
 * Drives the security, sync and account parts of the settings page: it animates the PIN card open
 * and closed, puts account-password checks in front of PIN, Windows Hello and recovery-code
 * actions, and runs the dialogs that set or change the account password. Several render methods
 * copy the stored settings and the sync manager state into rows, toggles and status text. Page
 * fields carry state from one call to the next: _pinOpen and _pinAnim track the PIN animation,
 * _suppressTexts stops the WebDAV boxes from writing back while they are filled in, and the _mig
 * flags pick which migration panel is shown and whether the migration was already aborted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using RalriNor.Core.Crypto;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Core.Sync;
using RalriNor.Core.Util;
using RalriNor.Win.Controls;
using RalriNor.Win.Dialogs;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

public sealed partial class SettingsPage : Page
{
	/// <summary>
	/// Does nothing when the card is already in the requested state; otherwise it animates the body
	/// height and rotates the chevron in one storyboard.
	/// </summary>
	private void SetPinOpen(bool open)
	{
		if (_pinOpen == open)
		{
			return;
		}
		_pinOpen = open;
		// Starts from the body's current rendered height, so a toggle that interrupts a running
		// animation continues from where the body is now instead of jumping.
		double from = PinBodyHost.Visibility == Visibility.Visible ? PinBodyHost.ActualHeight : 0.0;
		// Stopping and clearing the old storyboard means its Completed handler fails the _pinAnim
		// check below and leaves the new animation alone.
		_pinAnim?.Stop();
		_pinAnim = null;
		// When open, only the top corners are rounded, so the head joins the body shown below it.
		PinHead.CornerRadius = open ? new CornerRadius(8.0, 8.0, 0.0, 0.0) : new CornerRadius(8.0, 8.0, 8.0, 8.0);
		PinBodyHost.Visibility = Visibility.Visible;
		// Auto height plus an unbounded measure at the card width gives the body's natural height
		// as the open target; before the first layout pass the width falls back to 320.
		PinBodyHost.Height = double.NaN;
		PinBodyHost.Measure(new Windows.Foundation.Size(PinCard.ActualWidth > 0.0 ? PinCard.ActualWidth : 320.0, double.PositiveInfinity));
		double target = Math.Max(PinBodyHost.DesiredSize.Height, 0.0);
		CubicEase ease = new CubicEase
		{
			EasingMode = EasingMode.EaseOut
		};
		Storyboard sb = new Storyboard();
		// From is clamped to the target, so for example a body at 150 whose content now measures
		// 120 starts at 120. Height is not a composition property, so animating it needs
		// EnableDependentAnimation.
		DoubleAnimation heightAnim = new DoubleAnimation
		{
			From = Math.Min(from, target),
			To = (open ? target : 0.0),
			Duration = PinAnimDuration,
			EasingFunction = ease,
			EnableDependentAnimation = true
		};
		Storyboard.SetTarget(heightAnim, PinBodyHost);
		Storyboard.SetTargetProperty(heightAnim, "Height");
		sb.Children.Add(heightAnim);
		// The chevron turns from 90 to 270 degrees when opening and back when closing.
		DoubleAnimation chevronAnim = new DoubleAnimation
		{
			From = (open ? 90.0 : 270.0),
			To = (open ? 270.0 : 90.0),
			Duration = PinAnimDuration
		};
		chevronAnim.EasingFunction = ease;
		chevronAnim.EnableDependentAnimation = true;
		Storyboard.SetTarget(chevronAnim, PinChevronRotate);
		Storyboard.SetTargetProperty(chevronAnim, "Angle");
		sb.Children.Add(chevronAnim);
		sb.Completed += delegate
		{
			// Only the most recent storyboard finishes the state. An open body goes back to auto
			// height so later content changes resize it, and a closed body is collapsed.
			if (_pinAnim == sb)
			{
				PinBodyHost.Height = (open ? double.NaN : 0.0);
				if (!open)
				{
					PinBodyHost.Visibility = Visibility.Collapsed;
				}
				sb.Stop();
				_pinAnim = null;
			}
		};
		// An explicit starting height is set just before Begin so the auto height set above does
		// not show for a frame.
		PinBodyHost.Height = from;
		_pinAnim = sb;
		sb.Begin();
	}

	/// <summary>
	/// Keeps a clip rectangle the same size as the host, so content past the animated height is
	/// hidden; an existing geometry is reused rather than replaced.
	/// </summary>
	private void OnPinBodyHostSizeChanged(object sender, SizeChangedEventArgs e)
	{
		Windows.Foundation.Rect rect = new Windows.Foundation.Rect(0.0, 0.0, e.NewSize.Width, e.NewSize.Height);
		if (PinBodyHost.Clip is RectangleGeometry clip)
		{
			clip.Rect = rect;
		}
		else
		{
			PinBodyHost.Clip = new RectangleGeometry
			{
				Rect = rect
			};
		}
	}

	private async void OnPinSetClick(object sender, RoutedEventArgs e)
	{
		// The dialog title depends on whether a PIN is already configured. Only after the check
		// passes are both entries, the busy flag and the error cleared before the PIN view is
		// pushed and focused.
		if (await MasterGateAsync(AppState.PinConfigured ? "更改 PIN 码" : "设置 PIN 码"))
		{
			PinA.Value = "";
			PinB.Value = "";
			_pinBusy = false;
			_pinErr = "";
			Push("pin");
			PinA.FocusInput();
			PinApply();
		}
	}

	private void OnPinDeleteClick(object sender, RoutedEventArgs e)
	{
		RemovePinDialogAsync();
	}

	/// <summary>
	/// Returns true at once when there is no account password to check against. Otherwise the
	/// result is the passed flag, which only a successful verification sets.
	/// </summary>
	private async Task<bool> MasterGateDialogAsync(string action)
	{
		if (!AppState.CanVerifyMaster())
		{
			return true;
		}
		SecretField masterF = new SecretField();
		StackPanel panel = new StackPanel
		{
			Spacing = 8.0
		};
		panel.Children.Add(FieldLabel("账户密码"));
		panel.Children.Add(masterF);
		TextBlock err = new TextBlock
		{
			Style = S("ErrorText"),
			Visibility = Visibility.Collapsed
		};
		panel.Children.Add(err);
		ContentDialog dlg = new ContentDialog
		{
			Title = "确认账户密码",
			Content = panel,
			PrimaryButtonText = "确认",
			CloseButtonText = "取消",
			DefaultButton = ContentDialogButton.Primary,
			XamlRoot = XamlRoot
		};
		bool passed = false;
		bool busy = false;
		dlg.PrimaryButtonClick += delegate(ContentDialog _, ContentDialogButtonClickEventArgs ev)
		{
			// While a verification is in progress, further primary clicks are cancelled and
			// ignored.
			if (busy)
			{
				ev.Cancel = true;
				return;
			}
			Tick(async delegate
			{
				busy = true;
				// The password is read on the UI thread, and only the comparison is sent to the
				// thread pool through Task.Run.
				string pw = masterF.Value;
				bool masterOk = await Task.Run(() => AppState.VerifyMaster(pw));
				busy = false;
				if (masterOk)
				{
					passed = true;
					dlg.Hide();
				}
				else
				{
					err.Text = "账户密码不正确";
					err.Visibility = Visibility.Visible;
				}
			});
		};
		// Enter goes through the same primary-button path, and only while that button is enabled.
		masterF.EnterPressed += delegate
		{
			if (dlg.IsPrimaryButtonEnabled)
			{
				dlg.Hide();
				dlg.RaisePrimaryButtonClick();
			}
		};
		await DialogTracker.ShowTrackedAsync(dlg);
		return passed;
	}

	private void OnLockSelected(object sender, SelectionChangedEventArgs e)
	{
		// _lockGuard lets the code set the selection without storing it again.
		if (_lockGuard)
		{
			return;
		}
		// Maps the list position to seconds, for example index 3 gives 180. Index 5 stores 0, and
		// any other index, including -1 for no selection, stores nothing.
		int seconds = LockBox.SelectedIndex switch
		{
			0 => 30, 
			1 => 60, 
			2 => 120, 
			3 => 180, 
			4 => 300, 
			5 => 0, 
			_ => -1, 
		};
		if (seconds >= 0)
		{
			SettingsStore.Update(delegate(Settings s)
			{
				s.LockTimeoutSec = seconds;
			});
		}
	}

	private async void OnHelloChanged(bool on)
	{
		// Switching Hello off also needs the account password; if that check fails, the toggle is
		// set back on and the setting is left unchanged.
		if (!on)
		{
			if (!(await MasterGateAsync("关闭 Windows Hello")))
			{
				HelloRow.IsOn = true;
			}
			else
			{
				SettingsStore.Update(delegate(Settings s)
				{
					s.BiometricEnabled = false;
				});
			}
			return;
		}
		// On every failed path the toggle is reset from the stored BiometricEnabled value, so the
		// switch never shows a state that was not saved.
		if (!(await MasterGateAsync("开启 Windows Hello")))
		{
			HelloRow.IsOn = SettingsStore.Current.BiometricEnabled;
			return;
		}
		HelloErr.Visibility = Visibility.Collapsed;
		if (Hello.Busy)
		{
			HelloRow.IsOn = SettingsStore.Current.BiometricEnabled;
			return;
		}
		HelloBusy.Visibility = Visibility.Visible;
		// An error text is shown only when the Hello check returns a non-empty message; a failure
		// with an empty message just leaves the setting off.
		var (ok, err) = await Hello.VerifyAsync("验证以开启Windows Hello");
		HelloBusy.Visibility = Visibility.Collapsed;
		if (ok)
		{
			SettingsStore.Update(delegate(Settings s)
			{
				s.BiometricEnabled = true;
			});
		}
		else if (err.Length > 0)
		{
			HelloErr.Text = err;
			HelloErr.Visibility = Visibility.Visible;
		}
		RenderSecurity();
	}

	private async Task RemovePinDialogAsync()
	{
		ContentDialog dlg = new ContentDialog
		{
			Title = "移除 PIN 码？",
			PrimaryButtonText = "移除",
			CloseButtonText = "取消",
			DefaultButton = ContentDialogButton.Primary,
			XamlRoot = XamlRoot
		};
		// The && short-circuits, so the account password is asked for only after the user confirms
		// removal with the primary button.
		if (await DialogTracker.ShowTrackedAsync(dlg) == ContentDialogResult.Primary && await MasterGateAsync("移除 PIN 码"))
		{
			AppState.RemovePin();
		}
	}

	private async Task MasterDialogAsync()
	{
		// With no master slot the dialog sets a first account password and leaves out the
		// old-password field; otherwise it changes the existing one.
		bool setting = !AppState.HasMasterSlot();
		StackPanel panel = new StackPanel
		{
			Spacing = 8.0
		};
		SecretField oldF = null;
		if (!setting)
		{
			panel.Children.Add(FieldLabel("原账户密码"));
			oldF = new SecretField();
			panel.Children.Add(oldF);
		}
		panel.Children.Add(FieldLabel("新账户密码"));
		SecretField newF = new SecretField();
		StrengthBar bar = new StrengthBar
		{
			Margin = new Thickness(0.0)
		};
		newF.Edited += delegate(string s)
		{
			bar.Show(s);
		};
		panel.Children.Add(newF);
		panel.Children.Add(bar);
		panel.Children.Add(FieldLabel("确认新账户密码"));
		SecretField confirmF = new SecretField();
		panel.Children.Add(confirmF);
		TextBlock err = new TextBlock
		{
			Style = S("ErrorText"),
			Visibility = Visibility.Collapsed
		};
		panel.Children.Add(err);
		ContentDialog dlg = new ContentDialog
		{
			Title = (setting ? "设置账户密码" : "更改账户密码"),
			Content = panel,
			PrimaryButtonText = (setting ? "保存" : "更改"),
			CloseButtonText = "取消",
			DefaultButton = ContentDialogButton.Primary,
			XamlRoot = XamlRoot
		};
		bool busy = false;
		dlg.PrimaryButtonClick += delegate(ContentDialog _, ContentDialogButtonClickEventArgs ev)
		{
			if (busy)
			{
				ev.Cancel = true;
				return;
			}
			string newP = newF.Value;
			string conf = confirmF.Value;
			// New passwords must pass the account-password policy; this is checked before the
			// match check and before any key derivation.
			string? weak = PasswordStrength.PolicyError(newP);
			if (weak != null)
			{
				err.Text = weak;
				err.Visibility = Visibility.Visible;
				ev.Cancel = true;
				return;
			}
			if (newP != conf)
			{
				err.Text = "两次输入的新账户密码不一致。";
				err.Visibility = Visibility.Visible;
				ev.Cancel = true;
				return;
			}
			// Change path: the old password must verify, the new one must not also verify, and
			// only then is ChangeMasterAsync called; a false result shows one message covering
			// both a wrong password and a failed write.
			if (oldF != null)
			{
				string old = oldF.Value;
				Tick(async delegate
				{
					busy = true;
					bool ok = AppState.VerifyMaster(old);
					busy = false;
					if (!ok)
					{
						err.Text = "原账户密码不正确";
						err.Visibility = Visibility.Visible;
						return;
					}
					bool sameAsOld = false;
					// The current account password is tested, so a new password equal to it is
					// rejected.
					if (AppState.VerifyMaster(newP))
					{
						sameAsOld = true;
					}
					if (sameAsOld)
					{
						err.Text = "新账户密码不能与原账户密码相同";
						err.Visibility = Visibility.Visible;
					}
					else if (await AppState.ChangeMasterAsync(old, newP))
					{
						dlg.Hide();
					}
					else
					{
						err.Text = "原账户密码错误或写入失败";
						err.Visibility = Visibility.Visible;
					}
				});
			}
			else
			{
				// Set path: a new password that already verifies is refused. After a successful
				// save, activity is noted before the dialog closes.
				Tick(async delegate
				{
					if (AppState.VerifyMaster(newP))
					{
						err.Text = "新账户密码不能与原账户密码相同";
						err.Visibility = Visibility.Visible;
					}
					else if (await AppState.SetMasterPasswordAsync(newP))
					{
						AppState.NoteActivity();
						dlg.Hide();
					}
					else
					{
						err.Text = "设置失败，请重试";
						err.Visibility = Visibility.Visible;
					}
				});
			}
		};
		// Enter submits from the old-password and confirm fields but not from the new-password
		// field.
		if (oldF != null)
		{
			oldF.EnterPressed += delegate
			{
				if (dlg.IsPrimaryButtonEnabled)
				{
					dlg.Hide();
					dlg.RaisePrimaryButtonClick();
				}
			};
		}
		confirmF.EnterPressed += delegate
		{
			if (dlg.IsPrimaryButtonEnabled)
			{
				dlg.Hide();
				dlg.RaisePrimaryButtonClick();
			}
		};
		await DialogTracker.ShowTrackedAsync(dlg);
	}

	/// <summary>
	/// Works in two stages inside one dialog: stage 1 asks for the account password, and stage 2
	/// stays hidden until that password verifies and then shows the recovery code.
	/// </summary>
	private async Task RecoveryDialogAsync()
	{
		StackPanel stage1 = new StackPanel
		{
			Spacing = 8.0
		};
		stage1.Children.Add(FieldLabel("账户密码"));
		SecretField masterF = new SecretField();
		stage1.Children.Add(masterF);
		TextBlock err = new TextBlock
		{
			Style = S("ErrorText"),
			Visibility = Visibility.Collapsed
		};
		stage1.Children.Add(err);
		StackPanel stage2 = new StackPanel
		{
			Spacing = 8.0,
			Visibility = Visibility.Collapsed
		};
		TextBlock code = new TextBlock
		{
			FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
			TextWrapping = TextWrapping.Wrap
		};
		stage2.Children.Add(code);
		FontIcon copyIcon = new FontIcon
		{
			Glyph = "\uE8C8",
			FontSize = 14.0
		};
		Button copyBtn = new Button
		{
			Content = copyIcon,
			Style = S("ChipButton")
		};
		copyBtn.Click += delegate
		{
			// The copy succeeds only when App.Root is available and CopySecret returns true. The
			// icon shows the outcome and is set back after 1200 ms.
			bool copied = App.Root is { } root && ClipboardService.CopySecret(root, code.Text);
			copyIcon.Glyph = copied ? "\uE73E" : "\uE711";
			Tick(async delegate
			{
				await Task.Delay(1200);
				copyIcon.Glyph = "\uE8C8";
			});
		};
		stage2.Children.Add(copyBtn);
		StackPanel panel = new StackPanel
		{
			Spacing = 8.0
		};
		panel.Children.Add(stage1);
		panel.Children.Add(stage2);
		ContentDialog dlg = new ContentDialog
		{
			Title = "确认账户密码",
			Content = panel,
			PrimaryButtonText = "确认",
			CloseButtonText = "取消",
			DefaultButton = ContentDialogButton.Primary,
			XamlRoot = XamlRoot
		};
		bool verified = false;
		bool busy = false;
		dlg.PrimaryButtonClick += delegate(ContentDialog _, ContentDialogButtonClickEventArgs ev)
		{
			if (busy)
			{
				ev.Cancel = true;
			}
			else if (verified)
			{
				dlg.Hide();
			}
			else
			{
				// The code is read before verification, and a null code becomes an empty string.
				string recoveryCode = AppState.CurrentRecoveryCode() ?? "";
				Tick(async delegate
				{
					busy = true;
					bool masterOk = AppState.VerifyMaster(masterF.Value);
					busy = false;
					if (!masterOk)
					{
						err.Text = "账户密码不正确";
						err.Visibility = Visibility.Visible;
					}
					else
					{
						err.Visibility = Visibility.Collapsed;
						stage1.Visibility = Visibility.Collapsed;
						stage2.Visibility = Visibility.Visible;
						code.Text = recoveryCode;
						// Once verified, the close button is removed and the next primary click
						// takes the verified branch, which only hides the dialog.
						dlg.PrimaryButtonText = "完成";
						dlg.CloseButtonText = null;
						verified = true;
					}
				});
			}
		};
		masterF.EnterPressed += delegate
		{
			if (dlg.IsPrimaryButtonEnabled)
			{
				dlg.Hide();
				dlg.RaisePrimaryButtonClick();
			}
		};
		await DialogTracker.ShowTrackedAsync(dlg);
	}

	/// <summary>
	/// A local account shows a migration label in the WebDAV row; otherwise the row shows whether
	/// WebDAV is configured. The status text is hidden when the message is empty and coloured by
	/// sync phase.
	/// </summary>
	private void RenderSyncset()
	{
		bool local = AccountMode.IsLocal();
		SyncDavRow.Label = (local ? "将账户迁至 WebDAV 网盘" : "WebDAV 网盘");
		SyncDavRow.Value = (local ? "本地账户" : (WebDavBox.IsConfigured() ? "已连接" : "未设置"));
		TgTray.IsOn = SettingsStore.Current.CloseToTray;
		string msg = SyncManager.Message;
		SyncNowStatus.Text = msg;
		SyncNowStatus.Visibility = ((msg.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
		string brushKey;
		switch (SyncManager.Phase)
		{
		case SyncPhase.Ok:
			brushKey = "SuccessBrush";
			break;
		case SyncPhase.Error:
			brushKey = "DangerBrush";
			break;
		default:
			brushKey = "SectionLabelBrush";
			break;
		}
		SyncNowStatus.Foreground = ThemeRes.Solid(brushKey);
	}

	private void OnSyncNowClick(object sender, RoutedEventArgs e)
	{
		SyncManager.SyncNow();
	}

	private void RenderWebdav()
	{
		Settings s = SettingsStore.Current;
		// _suppressTexts stays set while the boxes are filled, so OnDavUrlChanged and
		// OnDavUserChanged do not store these values again. Text is assigned only when it differs.
		_suppressTexts = true;
		if (DavUrl.Text != s.WebdavUrl)
		{
			DavUrl.Text = s.WebdavUrl;
		}
		if (DavUser.Text != s.WebdavUser)
		{
			DavUser.Text = s.WebdavUser;
		}
		// The stored WebDAV password is loaded only once per page instance; later renders keep
		// whatever is in the field.
		if (!_davPassLoaded)
		{
			DavPass.Value = SecureStore.Get("webdav_pass") ?? "";
			_davPassLoaded = true;
		}
		_suppressTexts = false;
		DavLoopWarn.Visibility = (IsLoopback(s.WebdavUrl) ? Visibility.Visible : Visibility.Collapsed);
		// The scheme check ignores case but does not trim, unlike the check in RenderMigrate.
		bool httpScheme = s.WebdavUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
		TgInsecure.Visibility = (httpScheme ? Visibility.Visible : Visibility.Collapsed);
		InsecureWarn.Visibility = (httpScheme ? Visibility.Visible : Visibility.Collapsed);
		TgInsecure.IsOn = s.AllowInsecureWebdav;
		TgDavOn.IsOn = s.SyncEnabled;
		TgStartupSync.IsOn = s.SyncOnStartup;
		string msg = SyncManager.Message;
		DavSyncStatus.Text = msg;
		DavSyncStatus.Visibility = ((msg.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
		string brushKey;
		switch (SyncManager.Phase)
		{
		case SyncPhase.Ok:
			brushKey = "SuccessBrush";
			break;
		case SyncPhase.Error:
			brushKey = "DangerBrush";
			break;
		default:
			brushKey = "SectionLabelBrush";
			break;
		}
		DavSyncStatus.Foreground = ThemeRes.Solid(brushKey);
		DavLastSync.Text = ((s.LastSyncAt > 0) ? ("上次同步 " + Time.Ago(s.LastSyncAt)) : "");
		DavLastSync.Visibility = ((s.LastSyncAt > 0) ? Visibility.Visible : Visibility.Collapsed);
		// The note area is hidden only when there is no message and no sync has been recorded.
		DavSyncNote.Visibility = ((msg.Length == 0 && s.LastSyncAt <= 0) ? Visibility.Collapsed : Visibility.Visible);
	}

	private void OnDavUrlChanged(object sender, TextChangedEventArgs e)
	{
		// A URL edit is stored and then rendered again, so the loopback and http warnings follow
		// the text as it is typed; user edits are only stored.
		if (!_suppressTexts)
		{
			SettingsStore.Update(delegate(Settings s)
			{
				s.WebdavUrl = DavUrl.Text;
			});
			RenderWebdav();
		}
	}

	private void OnDavUserChanged(object sender, TextChangedEventArgs e)
	{
		if (!_suppressTexts)
		{
			SettingsStore.Update(delegate(Settings s)
			{
				s.WebdavUser = DavUser.Text;
			});
		}
	}

	private void RenderAccount()
	{
		Settings s = SettingsStore.Current;
		// An empty account code or a blank trimmed name shows placeholder text.
		AccountCodeText.Text = ((s.AccountCode.Length > 0) ? s.AccountCode : "尚未生成");
		string name = s.AccountName.Trim();
		AccountNameRow.Value = ((name.Length > 0) ? name : "未命名");
		RenderDeviceEntries();
		bool local = AccountMode.IsLocal();
		AccountMigrateRow.Label = (local ? "将账户迁至 WebDAV 网盘" : "将账户迁至本地");
		AccountMigrateRow.Value = (local ? "本地账户" : "网盘账户");
	}

	private void RenderDeviceEntries()
	{
		bool local = AccountMode.IsLocal();
		List<UserDeviceRec> devices = AppState.CurrentProfileDevices();
		// Counts the profile's devices and adds one when this device is not among them, for
		// example 2 listed devices from other machines give 3.
		int n = devices.Count + (devices.All((UserDeviceRec d) => d.DeviceId != DeviceIdentity.DeviceId()) ? 1 : 0);
		Visibility cloudVisibility = (local ? Visibility.Collapsed : Visibility.Visible);
		// Local accounts hide the device rows and their text is empty, as it is when the count is
		// zero.
		string sub = (local || n <= 0) ? "" : (n + " 台设备");
		AccountUsersRow.Visibility = cloudVisibility;
		AccountUsersRow.Value = sub;
		SecUsersRow.Visibility = cloudVisibility;
		SecUsersRow.Value = sub;
		SecUsersLabel.Visibility = cloudVisibility;
	}

	private async Task SwitchAccountFlowAsync(bool excludeCurrent = false)
	{
		await AccountDialogs.ShowSwitchAsync(this, excludeCurrent);
	}

	private void ResetMigrate()
	{
		_migDone = false;
		_migDoneToCloud = false;
		_migCancelled = false;
		_migBusy = false;
		_migUploading = false;
		_migSettled = false;
		_migNote = "";
		// The current account mode is copied into _migLocal here, so RenderMigrate keeps the same
		// panel during a migration even if the mode changes. URL and user are filled from settings
		// and both secrets are cleared.
		_migLocal = AccountMode.IsLocal();
		MigUrl.Text = SettingsStore.Current.WebdavUrl;
		MigUser.Text = SettingsStore.Current.WebdavUser;
		MigPass.Value = "";
		MigMaster.Value = "";
		SetMigMsg("");
	}

	private void LeaveMigrate()
	{
		// _migSettled makes sure Abort runs at most once, whether the page is left or the flow
		// settles first.
		if (!_migSettled)
		{
			_migSettled = true;
			AccountMigrate.Abort();
		}
	}

	protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
	{
		base.OnNavigatedFrom(e);
		LeaveMigrate();
	}

	private void RenderMigrate()
	{
		bool local = _migLocal;
		// The three panels exclude each other: done replaces both forms, and before that a local
		// account sees the cloud form while a cloud account sees the local one.
		MigrateCloudPanel.Visibility = ((_migDone || !local) ? Visibility.Collapsed : Visibility.Visible);
		MigrateLocalPanel.Visibility = ((_migDone || local) ? Visibility.Collapsed : Visibility.Visible);
		MigrateDonePanel.Visibility = ((_migDone ? Visibility.Visible : Visibility.Collapsed));
		if (_migDone)
		{
			MigDoneTitle.Text = (_migCancelled ? "没有迁移" : (_migDoneToCloud ? "已迁至网盘" : "已迁至本地"));
			MigDoneBody.Text = (_migCancelled ? "账户仍是本地账户，本机数据一件没动；网盘上的东西也没动。想再试可以重新走一遍。" : (_migDoneToCloud ? "这台设备的数据已经加密上传。其它设备用「账户代码 + 账户密码」就能接入同一个库。" : "这台设备不再与网盘同步，也已从账户的设备列表里移除。网盘上那份数据仍然在，想连回去可以再迁至网盘。"));
			MigDoneNote.Text = _migNote;
			MigDoneNote.Visibility = ((_migNote.Length > 0) ? Visibility.Visible : Visibility.Collapsed);
		}
		else
		{
			bool httpScheme = MigUrl.Text.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase);
			MigInsecurePart.Visibility = (httpScheme ? Visibility.Visible : Visibility.Collapsed);
			MigTgInsecure.IsOn = SettingsStore.Current.AllowInsecureWebdav;
			MigBtn.Content = (_migBusy ? (_migUploading ? "正在迁移…" : "正在检查…") : "开始迁移");
			// Start is enabled only when idle and all four inputs are filled; URL and user are
			// trimmed before the check, the secrets are not.
			MigBtn.IsEnabled = !_migBusy && MigUrl.Text.Trim().Length > 0 && MigUser.Text.Trim().Length > 0 && MigPass.Value.Length > 0 && MigMaster.Value.Length > 0;
			MigLocalBtn.IsEnabled = !_migBusy;
		}
	}

	private void SetMigMsg(string text)
	{
		MigMsg.Text = text;
		MigMsg.Visibility = ((text.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
	}

	private void OnMigFieldChanged(object sender, TextChangedEventArgs e)
	{
		// Any field edit re-checks the button state and the http warning.
		RenderMigrate();
	}

	private void OnMigPassEdited(string _)
	{
		RenderMigrate();
	}

	private async void OnMigrateToCloud(object sender, RoutedEventArgs e)
	{
		await MigrateToCloudAsync();
	}
}
