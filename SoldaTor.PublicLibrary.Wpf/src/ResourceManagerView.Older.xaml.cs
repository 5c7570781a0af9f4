/*
 * Manager view control with a PreviewContent slot and a notice text. The slot's change callback
 * keeps the read-only HasPreviewContent in step. It is true only for non-null content that is not
 * a DwgPreviewPlaceholder, so bindings can tell real previews from the placeholder.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceManagerView : UserControl
{
	/// <summary>
	/// Setting null gives false, setting a placeholder gives false, and any other object gives
	/// true.
	/// </summary>
	public static readonly DependencyProperty PreviewContentProperty = DependencyProperty.Register(
		nameof(PreviewContent),
		typeof(object),
		typeof(ResourceManagerView),
		new PropertyMetadata(null, (owner, args) => ((ResourceManagerView)owner).SetValue(
			HasPreviewContentPropertyKey,
			args.NewValue is not null and not DwgPreviewPlaceholder)));

	/// <summary>
	/// The key stays private, so only the callback above can set the value.
	/// </summary>
	private static readonly DependencyPropertyKey HasPreviewContentPropertyKey = DependencyProperty.RegisterReadOnly(
		nameof(HasPreviewContent),
		typeof(bool),
		typeof(ResourceManagerView),
		new PropertyMetadata(false));

	public static readonly DependencyProperty HasPreviewContentProperty = HasPreviewContentPropertyKey.DependencyProperty;
	public static readonly DependencyProperty PreviewNoticeProperty = DependencyProperty.Register(
		nameof(PreviewNotice),
		typeof(string),
		typeof(ResourceManagerView),
		new PropertyMetadata("DWG 预览暂未接入；可维护属性和宿主资产。"));

	public ResourceManagerView() => InitializeComponent();

	public object? PreviewContent
	{
		get => GetValue(PreviewContentProperty);
		set => SetValue(PreviewContentProperty, value);
	}

	public bool HasPreviewContent => (bool)GetValue(HasPreviewContentProperty);

	public string PreviewNotice
	{
		get => (string)GetValue(PreviewNoticeProperty);
		set => SetValue(PreviewNoticeProperty, value);
	}
}
