using System;
using System.Collections;
using System.ComponentModel;

namespace UiSupporting.BindingData
{
  public class AbstractValue : INotifyPropertyChanged, INotifyDataErrorInfo
  {
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
    public event PropertyChangedEventHandler PropertyChanged;

    private string _error;

    /// <summary>
    /// The value as text for the editor; the base keeps what is set.
    /// </summary>
    public virtual string Text { get; set; }

    /// <summary>
    /// The value as stored; the base keeps what is set.
    /// </summary>
    public virtual object Value { get; set; }

    /// <summary>
    /// Only one error string is kept, and null or empty means no error.
    /// </summary>
    public bool HasErrors => !String.IsNullOrEmpty(_error);

    protected void SetError(string error)
    {
      bool isChanged = _error != error;
      _error = error;
      // ErrorsChanged fires only when the error text actually changes.
      if (isChanged)
        OnErrorsChanged();
    }

    public IEnumerable GetErrors(string propertyName)
    {
      // The same error is reported whatever property name is asked for.
      if (HasErrors)
        yield return _error;
    }

    private void OnErrorsChanged()
    {
      ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(null));
    }

    protected void OnPropertyChanged()
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
  }
}
