/*
 * Carries the shared state of one template add, edit, preview or rename session across a chain of
 * modal windows. Each Open* method pushes a new window on a stack, hides the one beneath it and
 * shows the new one modally. Back closes the top window and re-shows the previous one, while any
 * other close cascades down the stack. When the stack empties, a monitor signal releases
 * WaitForClosed. The template workbook and mapping set through SetTemplateData are packaged by
 * GetTemplateData and GetTemplate, and the target records come from the supplied function or from
 * Table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Aspose.Cells;
using DataStructure;
using JetBrains.Annotations;
using Main.Data;
using Main.Output.Mapping;
using Main.Output.Naming;
using Main.Output.NewTemplate;
using Main.Output.Preview;
using Main.Output.TemplateGenerating;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.Output
{
    /// <summary>
    /// テンプレート操作の文脈。
    /// </summary>
    public class TemplateOperatingContext
    {
        #region Property

        /// <summary>UI部品</summary>
        public UiGlobal UiGlobal { get; }

        /// <summary>
        /// Every window opened by this context gets this window as its Owner.
        /// </summary>
        public Window ParentWindow { get; }

        /// <summary>動作モード</summary>
        public ActionMode Mode { get; }

        /// <summary>追加モード・編集モードに使うテンプレートデータ</summary>
        public TemplateDataId DataId { get; }

        public ITable Table { get; set; }

        /// <summary>テンプレート（元）</summary>
        public WorkbookData TemplateWorkbookData { get; private set; }

        public Workbook TemplateWorkbook => TemplateWorkbookData?.Workbook;

        public bool TemplateContainsMacro => TemplateWorkbookData?.ContainsMacro ?? false;

        /// <summary>対応付けデータ（元）</summary>
        public MappingData TemplateMappingData { get; private set; }

        public string TemplateName { get; set; }

        [CanBeNull]
        public string CustomFileNameFormula { get; set; }

        /// <summary>正常終了フラグ</summary>
        public bool IsOk { get; private set; }

        /// <summary>テンプレート名称を持っているか</summary>
        public bool HasTemplateName => TemplateName != null;

        /// <summary>
        /// True while at least one window of the session is still on the stack.
        /// </summary>
        public bool CanBack => _windowStack.Any();

        /// <summary>
        /// The manager is resolved through UiGlobal on each access, not cached.
        /// </summary>
        public OutputManager OutputManager => UiGlobal.Container<MainContainer>().OutputManager;
        #endregion Property


        #region メンバー

        /// <summary>
        /// When this function is null, GetTargetRecords falls back to every record in Table.
        /// </summary>
        private readonly Func<IList<IRootRecord>> _getTargetRecordsFunc;

        /// <summary>
        /// This is set by Back just before closing the top window, so WindowClosed re-shows the
        /// previous window instead of closing it too.
        /// </summary>
        private bool _isBack;
        /// <summary>
        /// This is set once the last window closes and is never reset, so later WaitForClosed calls
        /// return at once. It is written and read only under _lock.
        /// </summary>
        private bool _isAllClosed;

        #endregion メンバー

        #region スレッドセーフ 提供
        private readonly object _lock = new object();
        #endregion

        #region 構築

        public TemplateOperatingContext(UiGlobal uiGlobal, Window parentWindow, ActionMode mode, TemplateDataId dataId,
            Func<IList<IRootRecord>> getTargetRecordsFunc)
        {
            UiGlobal = uiGlobal;
            ParentWindow = parentWindow;

            Mode = mode;
            DataId = dataId;
            
            _getTargetRecordsFunc = getTargetRecordsFunc;
        }

        #endregion 構築


        #region 提供

        /// <summary>
        /// SetTemplateData must have been called first, because TemplateMappingData.MappingType is
        /// read here. An explicit templateName takes precedence over the context's TemplateName.
        /// </summary>
        public OutputTemplateData GetTemplateData(TemplateDataId id, string templateName = null)
        {
            OutputTemplateData templateData = new OutputTemplateData(id, templateName ?? TemplateName, Table,
                TemplateMappingData.MappingType, CustomFileNameFormula);
            templateData.SetTemplateData(TemplateWorkbookData, TemplateMappingData);
            return templateData;
        }

        public OutputTemplateData.Template GetTemplate()
        {
            return new OutputTemplateData.Template {WorkbookData = TemplateWorkbookData, MappingData = TemplateMappingData};
        }

        public IList<IRootRecord> GetTargetRecords()
        {
            if (_getTargetRecordsFunc != null) return _getTargetRecordsFunc();
   
            // Without a records function, every row of Table is returned as an array, so Table
            // must be set.
            IList<IRootRecord> records = Table.ToArray();
            return records;
        }

        public void SetTemplateData(WorkbookData workbookData, MappingData mappingData)
        {
            TemplateWorkbookData = workbookData;
            TemplateMappingData = mappingData;
        }

        #endregion 提供


        #region 名称

        /// <summary>既定のテンプレート名称を取得する。</summary>
        /// <returns></returns>
        public string GetDefaultTemplateName()
        {
            // An empty string counts as no name, so a fresh unique name is generated.
            if (!string.IsNullOrEmpty(TemplateName)) return TemplateName; // 既にある名称を使用。

            return GetNewTemplateName();
        }

        /// <summary>既存のテンプレート名称と重複しない新しいテンプレート名称を取得する。</summary>
        /// <returns></returns>
        private string GetNewTemplateName()
        {
            const string InitialTemplateName = "新しいテンプレート";

            // The first name not already taken is returned. The plain name is tried for i = 1,
            // then " (2)", " (3)" and so on; if "新しいテンプレート" and "新しいテンプレート (2)" exist, the result
            // is "新しいテンプレート (3)".
            var records = OutputManager.GetTemplateNames().ToHashSet();
            for (int i = 1; i < int.MaxValue; i++)
            {
                string name = i > 1 ? $"{InitialTemplateName} ({i})" : InitialTemplateName;
                if (!records.Contains(name)) return name;
            }

            // This is reached only if every numbered name up to int.MaxValue - 1 is taken.
            throw new InvalidOperationException();
        }
        #endregion 名称


        #region テンプレート編集

        public void OpenNewTemplateWindow()
        {
            var window = new NewTemplateWindow(this);
            OpenWindow(window);
        }

        public void OpenTemplateGeneratingWindow(IGeneratingContentPane contentPane)
        {
            var window = new TemplateGeneratingWindow(this, contentPane);
            OpenWindow(window);
        }

        public void OpenMappingWindow()
        {
            var window = new MappingWindow(this);
            OpenWindow(window);
        }

        public void OpenOutputPreviewWindow([CanBeNull]OutputPreviewOption option = null)
        {
            var window = new OutputPreviewWindow(this, option);
            OpenWindow(window);
        }

        public void OpenTemplateNamingWindow(MappingType mappingType)
        {
            var window = new TemplateNamingWindow(this, mappingType);
            OpenWindow(window);
        }

        /// <summary>
        /// The flag is set before the top window is closed. Since _isBack is false, WindowClosed
        /// then closes each window beneath it in turn until the stack is empty.
        /// </summary>
        public void Complete()
        {
            IsOk = true;
            _windowStack.FirstOrDefault()?.Close();
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void VerifyTemplateData()
        {
        }

        #endregion テンプレート編集


        #region ウィンドウ

        private readonly Stack<Window> _windowStack = new Stack<Window>();

        private void OpenWindow(Window window)
        {
            // Stack enumeration starts at the most recently pushed item, so this is the currently
            // visible window.
            var overlayed = _windowStack.FirstOrDefault();
            if (overlayed != null)
            {
                // The new window first appears at the covered window's top-left. Once its size is
                // known on Loaded, it is centred on the covered window, but never placed left of
                // or above that window's top-left. For example, a 400-wide window over an 800-wide
                // one at Left 100 gets Left = max(100, 100 + 400 − 200) = 300.
                window.WindowStartupLocation = WindowStartupLocation.Manual;

                double currentLeft = overlayed.Left;
                double currentTop = overlayed.Top;
                double centerX = currentLeft + overlayed.ActualWidth / 2;
                double centerY = currentTop + overlayed.ActualHeight / 2;

                window.Left = currentLeft;
                window.Top = currentTop;
                window.Loaded += (a, b) =>
                {
                    window.Left = Math.Max(currentLeft, (centerX - window.ActualWidth / 2));
                    window.Top = Math.Max(currentTop, (centerY - window.ActualHeight / 2));
                    window.AdjustWindowSizeLocation();
                };
                // The covered window is hidden, not closed, so Back can show it again.
                overlayed.Hide();
            }

            window.Owner = ParentWindow;
            window.Closed += WindowClosed;
            // The window is pushed before ShowDialog, because ShowDialog blocks until this window
            // closes and WindowClosed pops it.
            _windowStack.Push(window);
            window.ShowDialog();
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            // The closed window is always the top of the stack, because only the topmost modal
            // window can be closed.
            _windowStack.Pop();
            var nextWindow = _windowStack.FirstOrDefault();
            if (_isBack)
            {
                _isBack = false;
                // On Back with a window left underneath, that window is re-shown and the cascade
                // stops. On Back from the last window, execution falls through and the session
                // ends.
                if (nextWindow != null)
                {
                    nextWindow.Visibility = Visibility.Visible;
                    nextWindow.Activate();
                    return;
                }
            }

            // The last window has closed, so all waiters are woken. Otherwise the next window is
            // closed, which re-enters this handler and repeats down the stack.
            if (nextWindow == null)
            {
                lock (_lock)
                {
                    _isAllClosed = true;
                    System.Threading.Monitor.PulseAll(_lock);
                }
            }
            else nextWindow.Close();
        }

        /// <summary>
        /// This blocks a thread-pool thread, not the caller's thread, on the monitor until
        /// WindowClosed sets _isAllClosed. The loop re-checks the flag after each wake-up.
        /// </summary>
        public async System.Threading.Tasks.Task WaitForClosed()
        {
            await Task.Run(() =>
            {
                lock (_lock)
                {
                    while (!_isAllClosed)
                        System.Threading.Monitor.Wait(_lock);
                }
            });
        }

        public void Back()
        {
            var window = _windowStack.FirstOrDefault();
            // With no open window, Back does nothing and leaves _isBack unset.
            if (window == null) return;
            _isBack = true;
            window.Close();
        }
        #endregion ウィンドウ
        #region Nested

        public enum ActionMode
        {
            Add,

            Edit,

            Preview,

            NameChange,
        }

        #endregion
    }
}
