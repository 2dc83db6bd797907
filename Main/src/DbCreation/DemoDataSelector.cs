/*
 * Builds demo-choice controls inside a panel supplied by the caller. The first control is a
 * multi-shop check box with a help link, followed by one ribbon button per DemoType other than
 * None. Update must be called to fill the panel, and each call rebuilds everything and refreshes
 * the button captions. Toggling the check box recaptions every button from
 * DemoData.GetCreationData for the current shop setting. Clicking a button hands the caller's
 * callback a Demo with that type and the check box state read at click time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonData;
using Infragistics.Windows.Ribbon;

namespace Main.DbCreation {
    public class DemoDataSelector {
        private readonly Panel _panel;
        private readonly Action<Demo> _demoAction;
        private CheckBox _shopCheckBox;
        /// <summary>
        /// False until Update has created the check box, and also when IsChecked is null or false.
        /// </summary>
        private bool IsMultiShop => _shopCheckBox?.IsChecked == true;
        /// <summary>
        /// Maps each demo type to its button so captions can be rewritten in place when the check
        /// box changes; filled by Update.
        /// </summary>
        private readonly Dictionary<DemoType,ButtonTool> _demoTypeButtonDic =new Dictionary<DemoType, ButtonTool>();

        public class Demo {
            public DemoType DemoType { get; set; }
            public bool IsMultiShop { get; set; }
        }

        public DemoDataSelector(Panel panel, Action<Demo> demoAction) {
            _panel = panel;
            _demoAction = demoAction;
        }

        public void Update() {
            // Clearing both the map and the panel first lets Update run again without leaving
            // stale buttons or duplicate entries.
            _demoTypeButtonDic.Clear();
            var children = _panel.Children;
            children.Clear();
            // The shop panel is built first, so _shopCheckBox is a fresh, unchecked box before any
            // caption is computed.
            children.Add(CreateShopPanel());
            
            // None is filtered out, so every other enum value gets a button, in the order
            // Enum.GetValues returns them.
            DemoType[] demoTypes = Enum.GetValues(typeof(DemoType)).OfType<DemoType>().Where(t=>t!=DemoType.None).ToArray();
            foreach(var demoType in demoTypes) {
                var button = CreateButton(demoType);
                _demoTypeButtonDic[demoType] = button;
                children.Add(button);
            }
            UpdateButtonText();
        }

        private UIElement CreateShopPanel() {
            StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal ,Margin = new Thickness(4)};
            _shopCheckBox = new CheckBox() {
                Content = "複数の店舗（拠点）で利用",
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(_shopCheckBox);
            // Both events go to one handler, so checking or unchecking recaptions all buttons.
            _shopCheckBox.Checked += ShopCheckBoxCheckChanged;
            _shopCheckBox.Unchecked += ShopCheckBoxCheckChanged;
            var helpLink = new UiSupporting.UserControls.HelpLink() {
                VerticalAlignment = VerticalAlignment.Center,Margin =new Thickness(4,0,0,0)
            };
            helpLink.SetHelp("店舗テーブルを追加し、注文や電話着信などを店舗毎に振り分け出来るようにします。\n" +
                             "そして、CTIシステムの「複数の電話番号を扱う」をオンにします。" );
            panel.Children.Add(helpLink);
            
            return panel;
        }
        
        private void ShopCheckBoxCheckChanged(object sender, RoutedEventArgs e) {
            UpdateButtonText();
        }
        
        /// <summary>
        /// Example caption: a type whose creation data uses CTI, reports 3 tables and has child
        /// records becomes name（CTI＋3テーブル＋階層）.
        /// </summary>
        private void UpdateButtonText() {
            var isShop = IsMultiShop;
            foreach(var pair in _demoTypeButtonDic) {
                var demoType = pair.Key;
                var button = pair.Value;
                var creationData = DemoData.GetCreationData(demoType,isShop);

                var txt = new System.Text.StringBuilder();
                if(creationData.UseCti) {
                    txt.Append("CTI＋");
                }
                txt.AppendFormat("{0}テーブル", creationData.GetTableCount());
                if(creationData.HasChildRecords()) {
                    txt.AppendFormat("＋階層");
                }
                
                var name = demoType.GetName();
                button.Content = $"{name}（{txt}）";
            }
        }
        
        private ButtonTool CreateButton(DemoType demoType) {
            var button = new ButtonTool() {
                Content = demoType.GetName(),Margin = new Thickness(4,0,0,0)
            };
            button.Click += (sender, args) => {
                // IsMultiShop is read when the button is clicked, not when it was created, so the
                // current check box state is passed.
                var demo = new Demo() { DemoType = demoType ,IsMultiShop = IsMultiShop};
                _demoAction.Invoke(demo);
            };
            return button;
        }
    }
}
