/*
 * Display wrappers for the editor. ResourceEditorSource fixes a source's identity with an absolute
 * root path. ResourceEditorItem derives list labels and problem flags from a ResourceRecord.
 * ResourceAssetEditor presents one host's attached file and editable version, forwarding each real
 * version change to its owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed class ResourceEditorSource
{
	public ResourceEditorSource(string id, string displayName, string rootPath, bool isCloud)
	{
		Id = id;
		DisplayName = displayName;
		// Relative paths are resolved against the process's current directory at construction
		// time.
		RootPath = Path.GetFullPath(rootPath);
		IsCloud = isCloud;
	}

	public string Id { get; }
	public string DisplayName { get; }
	public string RootPath { get; }
	public bool IsCloud { get; }
}

public sealed class ResourceEditorItem
{
	public ResourceEditorItem(ResourceRecord record) => Record = record;

	public ResourceRecord Record { get; }
	public string KindLabel => ResourceEditorLabels.Kind(Record.Key.Kind);
	/// <summary>
	/// Falls back to Name when Code is blank; for example, Code "  " shows Name.
	/// </summary>
	public string Title => string.IsNullOrWhiteSpace(Record.Resource.Code) ? Record.Resource.Name : Record.Resource.Code;
	public string Name => Record.Resource.Name;
	public string Problems => string.Join("；", Record.Problems.Concat(Record.AssetProblems));
	/// <summary>
	/// True when business validation fails or the assets are not intact.
	/// </summary>
	public bool HasProblems => !Record.IsBusinessValid || !Record.AreAssetsIntact;
}

public sealed class ResourceAssetEditor : ObservableObject
{
	private string _version;
	private readonly Action<string> _changed;

	public ResourceAssetEditor(
		string host,
		ResourceRepresentation? representation,
		string summary,
		Func<Task> attach,
		Action remove,
		Func<bool> canAttach,
		Func<bool> canRemove,
		Action<string> changed)
	{
		Host = host;
		HasRepresentation = representation is not null;
		Summary = summary;
		FileName = representation?.FileName ?? "尚未附加文件";
		// Without a representation, the version starts empty.
		_version = representation?.HostVersion ?? string.Empty;
		_changed = changed;
		ParameterSummary = representation is null ? string.Empty : $"专有参数 {representation.Parameters.Count} 项，替换文件时保留。";
		// The owner's predicates are re-evaluated only when NotifyState is called.
		AttachCommand = new AsyncRelayCommand(attach, canAttach);
		RemoveCommand = new RelayCommand(remove, canRemove);
	}

	public string Host { get; }
	/// <summary>
	/// Unknown host ids are shown unchanged.
	/// </summary>
	public string HostLabel => Host switch { "cad" => "CAD", "revit" => "Revit", "rhino" => "Rhino", _ => Host };
	public string FileName { get; }
	public bool HasRepresentation { get; }
	public string Summary { get; }
	public string ParameterSummary { get; }
	public string HostVersion
	{
		get => _version;
		set
		{
			// SetProperty returns false for an equal value, so _changed runs only on real changes.
			if (SetProperty(ref _version, value))
			{
				_changed(value);
			}
		}
	}
	public IAsyncRelayCommand AttachCommand { get; }
	public IRelayCommand RemoveCommand { get; }

	/// <summary>
	/// Called by the owner when the conditions behind canAttach and canRemove change.
	/// </summary>
	internal void NotifyState()
	{
		AttachCommand.NotifyCanExecuteChanged();
		RemoveCommand.NotifyCanExecuteChanged();
	}
}
