/*
 * A progress dialog that lists steps as they run. Each Next call advances the bar, recolours the
 * previous step's line by outcome and adds a line for the new step. When Value reaches MaxValue,
 * the close, folder and print buttons are enabled. UnderWayTip, SuccessTip and FailTip are
 * composite format strings whose {0} receives a step's tip text, so callers must set them and
 * MaxValue before the first Next. The window is its own data context, and the printed QR image is
 * assigned from outside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Drawing.Printing;

namespace CyviRio.Views
{
    /// <summary>
    /// ProgressWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressWindow
    {
        public int MaxValue { get; set; }

        public int MinValue { get; set; }

        public int Value { get; set; }

        public string UnderWayTip { get; set; }

        public string SuccessTip { get; set; }

        public string FailTip { get; set; }

        /// <summary>
        /// Start shows a step without advancing. Success and Fail advance and recolour the previous
        /// step's line. End advances and drops that line without a replacement.
        /// </summary>
        public enum StateEnum
        {
            Success, Fail, Start, End
        }

        /// <summary>
        /// Tip text of each step passed to Next; only the last entry is read, to rebuild the
        /// previous step's line.
        /// </summary>
        private List<String> tips = new List<string>();

        public ProgressWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Example with MaxValue 2: Next(Start,'A') shows 0/2 and an in-progress line for A.
        /// Next(Success,'B') shows 1/2, turns A's line into a green result line and adds B's line.
        /// Next(Fail) shows 2/2, turns B's line red, adds and then removes an empty line, and sets
        /// the done title.
        /// </summary>
        public void Next(StateEnum currentState,string tip = "")
        {
            if (currentState != StateEnum.Start)
                Value++;
            // Capping keeps extra calls at MaxValue/MaxValue.
            if (Value > MaxValue)
                Value = MaxValue;
            ProgressLabel.Content = string.Format("进度 {0}/{1}", Value, MaxValue);
            Progress.Value = Value;
            TitleLabel.Content = string.Format(UnderWayTip, tip);
            if (tips.Count!=0)
            { //前面已经存在提示需要换行
                // Until completion, the last inline is the previous step's in-progress line, and
                // that is the line replaced here.
                TipTextBlock.Inlines.Remove(TipTextBlock.Inlines.LastOrDefault());
                if (currentState == StateEnum.Success)
                    TipTextBlock.Inlines.Add(new Run(string.Format(SuccessTip + Environment.NewLine, tips.LastOrDefault()))
                    {
                        Foreground = new SolidColorBrush(Colors.Green)
                    });
                else if (currentState == StateEnum.Fail)
                    TipTextBlock.Inlines.Add(new Run(string.Format(FailTip + Environment.NewLine, tips.LastOrDefault()))
                    {
                        Foreground = new SolidColorBrush(Colors.Red)
                    });
            }

            tips.Add(tip);
            TipTextBlock.Inlines.Add(new Run(string.Format(UnderWayTip + Environment.NewLine, tip)));

            if (Value >= MaxValue)
            {
                OKButton.IsEnabled = true;
                ORCodeButton.IsEnabled = true;
                PrintButton.IsEnabled = true;
                TitleLabel.Content = "完成！";
                TipTextBlock.Inlines.Remove(TipTextBlock.Inlines.LastOrDefault());
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ORCodeButton_Click(object sender, RoutedEventArgs e)
        {
            // The folder is named after today's date, so QR codes saved on earlier days are not
            // found here.
            var srcDirectory = Environment.CurrentDirectory + string.Format(@"\QRCodes\{0}\", DateTime.Now.ToString("yyyy_MM_dd"));
            if (!Directory.Exists(srcDirectory))
            {
                MessageBox.Show("二维码未生成");
                return;
            }
            try
            {
                Process.Start("Explorer.exe", srcDirectory);
            }
            catch
            {
                MessageBox.Show("360之流的杀毒软件在调用打开文件夹时会拦截，请通过。");
            }
        }
        
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            PrintDocument doc = new PrintDocument();
            doc.PrintPage += new PrintPageEventHandler(PrintDocument_PrintPage);
            // Prints to the default printer without a dialog; the page handler draws QRCodeImage
            // at the top-left corner.
            doc.Print();
        }

        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            // QRCodeImage must be set before printing, because DrawImage throws on a null image.
            e.Graphics.DrawImage(QRCodeImage, new PointF(0, 0));
        }

        public System.Drawing.Image QRCodeImage{ get; set; }
    }
}
