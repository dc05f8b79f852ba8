/*
 * Provides XAML text that follows the current UI language: each Loc markup use becomes a one-way
 * binding to the shared LocalizationSource's Language, and a converter looks up the bound key for
 * that language. Setting Language raises PropertyChanged, so every such binding re-runs its
 * lookup.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace GlassVideoPlayer;

internal sealed class LocalizationSource : INotifyPropertyChanged {
    private string _language = "en";

    public static LocalizationSource Instance { get; } = new();

    public string Language {
        get => _language;
        set {
            // Values are normalized before comparison, so setting an equivalent spelling of the
            // current language raises no change.
            string normalized = UiLocalization.Normalize(value);
            if (_language == normalized) {
                return;
            }
            _language = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension {
    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        CreateBinding().ProvideValue(serviceProvider);

    internal Binding CreateBinding() => new("Language") {
        Source = LocalizationSource.Instance,
        Mode = BindingMode.OneWay,
        Converter = new CatalogConverter(Key),
    };

    private sealed class CatalogConverter : IValueConverter {
        private readonly string _key;

        public CatalogConverter(string key) {
            _key = key;
        }

        /// <summary>
        /// A non-string value reaches the lookup as null.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            UiLocalization.Get(value as string, _key);

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
