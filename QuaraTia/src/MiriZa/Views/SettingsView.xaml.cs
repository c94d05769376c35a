/*
 * Settings page for the Steam and Rust folders and the minimize-on-launch option. The constructor
 * fills the controls from saved settings, and once loaded the page runs folder detection off the
 * UI thread to show what would be found automatically. Save validates typed folders before
 * writing, and Defaults clears them and detects again. Both persist through the shared Save
 * helper, which also fades in a confirmation line.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MiriZa.Controls;
using MiriZa.Services;
using FolderPicker = VELTAVIO.Services.FolderPicker;

namespace MiriZa.Views
{
	public partial class SettingsView : UserControl
	{
		private readonly ShellWindow _shell;

		public SettingsView(ShellWindow shell)
		{
			InitializeComponent();
			_shell = shell;

			var settings = SettingsStore.Load();
			SteamPathBox.Text = settings.SteamPath;
			RustPathBox.Text = settings.RustPath;
			MinimizeCheckBox.IsChecked = settings.MinimizeOnLaunch;

			Loaded += async (s, e) => await ShowDetectedAsync();
		}

		private async Task ShowDetectedAsync()
		{
			// A fresh LauncherSettings is passed instead of the saved one, so the result shows
			// detection without the user's paths; the await resumes on the UI thread before the
			// text blocks are touched.
			GameLocation location = await Task.Run(() => GameLocator.Locate(new LauncherSettings()));

			SteamDetectedText.Text = location.SteamFound
				? "Найдено автоматически: " + location.SteamPath
				: "Автоматически не найден — если Steam установлен, укажите папку вручную";

			RustDetectedText.Text = location.RustFound
				? "Найдено автоматически: " + location.RustPath
				: "Автоматически не найдена — установите Rust в Steam или укажите папку вручную";

			// Пустое поле = «искать автоматически». Если Steam нашли, а в поле пусто — покажем найденный
			// путь, чтобы было понятно, что лаунчер и так его видит.
			if (location.SteamFound && CleanPath(SteamPathBox.Text).Length == 0)
				SteamPathBox.Text = location.SteamPath;
			if (location.RustFound && CleanPath(RustPathBox.Text).Length == 0)
				RustPathBox.Text = location.RustPath;
		}

		private void OnBackClick(object sender, RoutedEventArgs e)
		{
			_shell.ShowPrevious();
		}

		private void OnSteamBrowseClick(object sender, RoutedEventArgs e)
		{
			string folder = FolderPicker.Pick(
				_shell.Window,
				"Выберите папку Steam (в которой лежит steam.exe)",
				SteamPathBox.Text.Trim());

			if (folder != null)
				SteamPathBox.Text = folder;
		}

		private void OnRustBrowseClick(object sender, RoutedEventArgs e)
		{
			string folder = FolderPicker.Pick(
				_shell.Window,
				"Выберите папку Rust (в которой лежит RustClient.exe)",
				RustPathBox.Text.Trim());

			if (folder != null)
				RustPathBox.Text = folder;
		}

		private async void OnDefaultsClick(object sender, RoutedEventArgs e)
		{
			SteamPathBox.Text = "";
			RustPathBox.Text = "";
			MinimizeCheckBox.IsChecked = true;
			Save("Настройки сброшены: папки определяются автоматически");
			// The boxes were empty when saved, so the stored settings mean automatic search;
			// detection afterwards only displays the found folders in the boxes.
			await ShowDetectedAsync();
		}

		private async void OnSaveClick(object sender, RoutedEventArgs e)
		{
			string steamPath = CleanPath(SteamPathBox.Text);
			string rustPath = CleanPath(RustPathBox.Text);

			// An empty box is accepted and means automatic search; the Steam check runs first, so
			// with both folders wrong only the Steam warning appears.
			if (steamPath.Length > 0 && !GameLocator.IsSteamFolder(steamPath))
			{
				await _shell.ShowMessageAsync("Steam не найден",
					"В указанной папке нет steam.exe. Проверьте путь или очистите поле — тогда лаунчер поищет Steam сам.",
					DialogKind.Warning, "Понятно");
				return;
			}

			if (rustPath.Length > 0 && !GameLocator.IsRustFolder(rustPath))
			{
				await _shell.ShowMessageAsync("Rust не найдена",
					"В указанной папке нет RustClient.exe. Проверьте путь или очистите поле — тогда лаунчер поищет игру сам.",
					DialogKind.Warning, "Понятно");
				return;
			}

			// Cleaned text is written back so the boxes show exactly what Save stores.
			SteamPathBox.Text = steamPath;
			RustPathBox.Text = rustPath;
			Save("Настройки сохранены");
		}

		private void Save(string message)
		{
			// IsChecked == true turns an indeterminate (null) check box into false.
			var settings = new LauncherSettings
			{
				SteamPath = CleanPath(SteamPathBox.Text),
				RustPath = CleanPath(RustPathBox.Text),
				MinimizeOnLaunch = MinimizeCheckBox.IsChecked == true
			};

			if (!SettingsStore.Save(settings))
			{
				_shell.ShowError("Не удалось сохранить настройки",
					"Нет доступа к папке " + AppConfig.DataDirectory
					+ ". Проверьте права и свободное место на диске.");
				return;
			}

			SavedText.Text = message;
			// Opacity rises to 1 within 0.2 s, holds until 2.6 s and drops to 0 by 3.2 s;
			// BeginAnimation replaces any running fade, so a second save restarts it.
			var fade = new DoubleAnimationUsingKeyFrames();
			fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.2))));
			fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.6))));
			fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.2))));
			SavedText.BeginAnimation(OpacityProperty, fade);
		}

		private static string CleanPath(string path)
		{
			// Returns "" rather than null; a quoted D:\Games\Steam\ becomes D:\Games\Steam, while
			// C:\ stays as typed because only paths longer than three characters lose trailing
			// slashes.
			path = (path ?? "").Trim().Trim('"').Trim();
			if (path.Length > 3) path = path.TrimEnd('\\', '/');
			return path;
		}
	}
}
