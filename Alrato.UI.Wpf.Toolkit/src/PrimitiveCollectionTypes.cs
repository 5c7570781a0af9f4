using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Alrato.UI.Wpf.Toolkit
{
    /// <summary>
    /// 集合结果验收器：返回 false 时拒绝结果，<paramref name="error"/> 为显示给用户的原因（可为 null）。
    /// </summary>
    public delegate bool PrimitiveCollectionResultAcceptor(IList result, out string? error);

    /// <summary>集合编辑控件中的一项草稿：已接受的值、编辑中的文本与校验状态。</summary>
    public sealed class PrimitiveDraftItem : INotifyPropertyChanged
    {
        private object? _value;
        private string _draftText = string.Empty;
        private int _displayIndex;
        private bool _hasError;
        private string _errorMessage = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        public object? Value { get => _value; set => Set(ref _value, value); }

        public string DraftText { get => _draftText; set => Set(ref _draftText, value); }

        /// <summary>从 1 开始的显示序号。</summary>
        public int DisplayIndex { get => _displayIndex; set => Set(ref _displayIndex, value); }

        public bool HasError { get => _hasError; set => Set(ref _hasError, value); }

        public string ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>集合提交成功后的结果。</summary>
    public sealed class PrimitiveCollectionCommittedEventArgs : EventArgs
    {
        public PrimitiveCollectionCommittedEventArgs(IList result)
        {
            Result = result;
        }

        public IList Result { get; }
    }
}
