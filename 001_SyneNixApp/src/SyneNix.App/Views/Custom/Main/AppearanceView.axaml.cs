/*
 * Avalonia user control that, once its data context becomes an AppearanceViewModel, gives the view
 * model a delegate that opens a single-PNG file picker and returns the chosen file's bytes. Null
 * means there was no storage provider or no selection, and an empty array means the file is over
 * the size limit.
 */
using System;
using System.Threading.Tasks;
using SyneNix.App.ViewModels.Custom.Main;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace SyneNix.App.Views.Custom.Main;

public partial class AppearanceView : UserControl
{
    // Совпадает с лимитом сервера — для ошибки "слишком большой файл" отдаём
    // пустой массив, дифференцируя от "пользователь отменил диалог" (null).
    private const long MaxSkinFileBytes = 64 * 1024;

    public AppearanceView()
    {
        InitializeComponent();

        // Разрешаем VM открывать диалог через Avalonia-сторадж-провайдер.
        DataContextChanged += (_, _) =>
        {
            // Runs on every data context change, so a replacement view model also gets the picker
            // delegate.
            if (DataContext is AppearanceViewModel vm)
            {
                vm.PickSkinFile = PickSkinFileAsync;
            }
        };
    }

    private async Task<byte[]?> PickSkinFileAsync()
    {
        // If the control has no top level, there is no storage provider, so the result is null,
        // the same as a cancelled dialog.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return null;
        }

        var options = new FilePickerOpenOptions
        {
            Title = SyneNix.Core.Localization.Loc.T("Скин Minecraft (PNG)"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("PNG")
                {
                    Patterns = new[] { "*.png" },
                    MimeTypes = new[] { "image/png" },
                },
            },
        };

        var picked = await storage.OpenFilePickerAsync(options);
        if (picked.Count == 0)
        {
            return null;
        }

        var file = picked[0];
        await using var stream = await file.OpenReadAsync();
        // Length is checked only for seekable streams; for example, a 70,000-byte file exceeds
        // 65,536 and yields an empty array.
        if (stream.CanSeek && stream.Length > MaxSkinFileBytes)
        {
            return Array.Empty<byte>();
        }

        await using var buffer = new System.IO.MemoryStream();
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
