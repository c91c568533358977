/*
 * A calibration dialog for battery voltage. The user enters two known input voltages and samples
 * the raw reading for each over Modbus. On confirm, the two pairs give a linear factor and offset
 * that are stored on MainViewModel. Values are copied from MainViewModel into the bound model when
 * the window opens and written back only in ConfirmButton_Click, so closing the window another way
 * leaves MainViewModel unchanged. Both sampling handlers use the same retry loop and differ in the
 * model fields they fill and in how they report exceptions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyviRio.Models;
using CyviRio.ViewModels;
using CyviRio.Codes;
using System.Threading;

namespace CyviRio.Views
{
    /// <summary>
    /// Window1.xaml 的交互逻辑
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Slope from the last confirm; MainViewModel gets it rounded to 2 decimals, and VolOffset
        /// likewise.
        /// </summary>
        public double VolFactor;
        public double VolOffset;
        private Classfigure model = new Classfigure();

        public Window1()
        {
            // Prefills the dialog with the calibration pairs stored earlier.
            model.VolInput_1st = MainViewModel.InputVol1;
            model.VolResult_1st = MainViewModel.AdVol1;
            model.VolInput_2nd = MainViewModel.InputVol2;
            model.VolResult_2nd = MainViewModel.AdVol2;

            InitializeComponent();

            this.DataContext = model;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Raw readings are scaled by 1133/40950 before the fit.
            double vol_result1 = model.VolResult_1st * 1133 / 40950.0;
            double vol_result2 = model.VolResult_2nd * 1133 / 40950.0;

            MainViewModel.InputVol1 = model.VolInput_1st;
            MainViewModel.AdVol1 = model.VolResult_1st;
            MainViewModel.InputVol2 = model.VolInput_2nd;
            MainViewModel.AdVol2 = model.VolResult_2nd;

            // Fits a straight line through (scaled1, input1) and (scaled2, input2), so input =
            // factor * scaled + offset. For example, scaled 1.0 and 2.0 for inputs 13 and 25 give
            // factor 12 and offset (1.0*25 - 2.0*13)/(1.0-2.0) = 1. Equal readings make the
            // divisor zero, giving infinity or NaN.
            VolFactor = (model.VolInput_1st - model.VolInput_2nd) / (vol_result1 - vol_result2);
            MainViewModel.FactorVol = Math.Round(VolFactor,2);
            VolOffset = (vol_result1 * model.VolInput_2nd - vol_result2 * model.VolInput_1st) / (vol_result1 - vol_result2);
            MainViewModel.OffsetVol = Math.Round(VolOffset,2);

            Close();
        }

        //电瓶电压采样端口1
        private void VolSampling1Button_Click(object sender, RoutedEventArgs e)
        {
            ushort[] vRet = null;
            int result1 = 0, sampled=0,cnt=0;
            // Inputs below 12 are refused before any Modbus traffic.
            if (model.VolInput_1st < 12)
            {
                MessageBox.Show("输入电压不能低于12v!!!");
                return;
            }
            try
            {
                    var configs = model.GetCuverDataConfig();
                    if (configs.Count > 0)
                    {
                        // Makes up to four reads (cnt 0 to 3), 200 ms apart. A read counts only if
                        // it returned at least config.Count registers and the first one exceeds
                        // 400; otherwise it adds a failed attempt.
                        while((sampled ==0)&&(cnt<=3))
                        {
                        vRet = ReadData(configs[0]);
                        Thread.Sleep(200);
                        if (vRet != null && vRet.Length >= configs[0].Count)
                        {
                            result1 = vRet[0];
                            if(result1 > 400)
                                {
                                    sampled = 1;
                                    model.VolResult_1st = result1;
                                }
                            else
                            {
                                cnt++;
                            }

                        }
                        else
                        {
                            cnt++;
                        }
                  }
                }
                 // A failed read and an empty config list both end here with sampled still 0.
                 if (sampled==0)  MessageBox.Show("电瓶电压采样失败!注意：输入电压不能低于12v！");
                else  MessageBox.Show("电瓶电压采样完成!");
            }
            catch (Exception)
            {
                // ReadData already turns Modbus errors into null, so exceptions caught here come
                // from the other steps, such as GetCuverDataConfig.
                MessageBox.Show("采样失败！请检查接线或重启云猫。");
            }
        }

        //电瓶电压采样端口2
        private void Sampling2Button_Click(object sender, RoutedEventArgs e)
        {
            ushort[] vRet = null;
            int result2 = 0, sampled = 0,cnt=0;
            if (model.VolInput_2nd < 12)
            {
                MessageBox.Show("输入电压不能低于12v!!!");
                return;
            }
            try
            {
                    var configs = model.GetCuverDataConfig();
                    if (configs.Count > 0)
                    {
                        while((sampled ==0)&&(cnt<=3))
                        {
                        vRet = ReadData(configs[0]);
                        Thread.Sleep(200);
                        if (vRet != null && vRet.Length >= configs[0].Count)
                        {
                            result2 = vRet[0];
                            if(result2 > 400)
                                {
                                    sampled = 1;
                                    model.VolResult_2nd = result2;
                                }
                            else
                            {
                                cnt++;
                            }

                        }
                        else
                        {
                            cnt++;
                        }
                  }
                }
                 if (sampled==0)  MessageBox.Show("电瓶电压采样失败!注意：输入电压不能低于12v！");
                else  MessageBox.Show("电瓶电压采样完成!");
            }
            catch (Exception ex)
            {
                // Unlike the first port, this handler shows the exception's own message.
                MessageBox.Show(ex.Message);
            }

        }

        public ushort[] ReadData(CommunicateConfig config)
        {
            try
            {
                // Reads config.Count holding registers starting at config.Address; any exception
                // becomes null, which the sampling loops count as a failed attempt.
                return ModbusService.Instance().ReadHoldingRegisters(1, config.Address, (ushort)config.Count);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void limitnumber(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text containing any character other than 0-9.
            Regex reg = new Regex(@"[^0-9]+");
            e.Handled = reg.IsMatch(e.Text);
        }

        public void limitIPStyle(object sender, TextCompositionEventArgs e)
        {
            // Same as limitnumber, but also lets '.' through, so a dotted address can be typed.
            Regex reg = new Regex(@"[^0-9.]+");
            e.Handled = reg.IsMatch(e.Text);
        }
    }
}
