/*
 * Sends an upgrade file to a device over a caller-supplied serial port, using YMODEM framing with
 * 1024-byte blocks. It first writes the text command 'ymodem_ota' and waits for the receiver's
 * 'C'. It then sends block 0 with the file name and size and streams the file in 1024-byte STX
 * blocks with CRC-16. It finishes with two EOTs and an empty block 0. SendFile drives the whole
 * exchange synchronously, blocking its thread with sleeps and polling reads. Each progress line
 * goes to the shared message list through the application dispatcher, and the wait helpers consume
 * the bytes they scan.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows;

namespace CyviRio.Tools
{
    public class Ymodem1KSender
    {
        private const byte SOH = 0x01;  // 128 字节数据块头（本实现不使用）
        private const byte STX = 0x02;  // 1024 字节数据块头
        private const byte EOT = 0x04;  // 文件传输结束
        private const byte ACK = 0x06;  // 确认响应
        private const byte NAK = 0x15;  // 重传请求
        private const byte CAN = 0x18;  // 取消传输
        private const byte CHAR_C = 0x43; // 轮询字符 'C'

        /// <summary>
        /// Supplied by the caller; this class never opens or closes it.
        /// </summary>
        private SerialPort _serial;

        /// <summary>
        /// Changed only inside Dispatcher.Invoke, so every change happens on the UI thread.
        /// </summary>
        private ObservableCollection<string> _messageList;

        public Ymodem1KSender(SerialPort serial, ObservableCollection<string> messageList)
        {
            _serial = serial;
            _messageList = messageList;
        }

        /// <summary>
        /// 发送升级文件（双方约定：ymodem_ota）
        /// </summary>
        public bool SendFile(string filePath)
        {
            // Returns true only after the whole handshake succeeds. A failed wait returns false,
            // and an exception from reading the file or from the port is printed to the console
            // and also turns into false.
            try
            {
                // ---------- 0) 清空串口缓冲 ----------
                _serial.DiscardInBuffer();
                _serial.DiscardOutBuffer();

                // Stale input has been dropped at this point, so a leftover 'C' or ACK cannot
                // satisfy the waits below.
                Thread.Sleep(100);

                _serial.Write("ymodem_ota\r\n");
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    _messageList.Add("TX：ymodem_ota");
                }));


                // ---------- 1) 等待 'C'（最多8秒） ----------
                if (!WaitChar(CHAR_C, 8000))
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        _messageList.Add("Error：C");
                    }));
                    
                    return false;
                }

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _messageList.Add("RX：First \"C\"");
                    _messageList.Add("Starting transmission...");
                }));


                // ---------- 2) 打开文件 ----------
                byte[] data = File.ReadAllBytes(filePath);
                // Only the bare file name, without its folder, is sent in block 0.
                string fileName = Path.GetFileName(filePath);
                // The whole file is held in memory; its length is both the size announced in block
                // 0 and the loop bound.
                long fileSize = data.Length;

                // ---------- 3) 发送 0 帧 ----------
                SendFrame0_1K(fileName, fileSize);

                // Block 0 is never resent: if no ACK arrives within 3 seconds, the transfer is
                // aborted.
                if (!WaitChar(ACK, 3000))
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        _messageList.Add("Error：0-ACK");
                        _messageList.Add("Upgrade failed, please try again!");
                    }));
                    Console.WriteLine("第0帧未收到ACK");
                    return false;
                }

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _messageList.Add("RX：ACK");
                }));

                // 发送第一个 1024 块前，设备发第二个 'C'
                WaitChar(CHAR_C, 3000);

                // The result of the second wait is not checked, so data starts after at most 3
                // seconds whether or not 'C' came, and this line is logged either way.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _messageList.Add("RX：Second \"C\"");
                }));


                // ---------- 4) 数据传输 ----------
                int block = 1;
                // Block numbering starts at 1 because block 0 carried the file header.
                long index = 0;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _messageList.Add(string.Format("send {0}/{1}", 0, fileSize));
                }));

                // For example, a 2500-byte file goes out as blocks 1, 2 and 3 carrying 1024, 1024
                // and 452 bytes. The last block is zero-padded to 1024 because buf is newly
                // allocated on each pass.
                while (index < fileSize)
                {
                    int size = (int)Math.Min(1024, fileSize - index);
                    byte[] buf = new byte[1024];
                    Array.Copy(data, index, buf, 0, size);

                    SendDataBlock(block, buf);

                    // A NAK asks for the same block again, which is resent up to 10 times.
                    int reply = WaitAckOrNak(5000);
                    // Any reply other than NAK, including a timeout (-1), leaves the loop at once,
                    // so a block is sent at most 11 times.
                    for (int resend = 0; reply == NAK && resend < 10; resend++)
                    {
                        SendDataBlock(block, buf);
                        reply = WaitAckOrNak(5000);
                    }
                    if (reply != ACK)
                    {
                        Console.WriteLine($"块 {block} 发送失败");
                        Application.Current.Dispatcher.Invoke(new Action(() => {
                            _messageList.Add($"Block {block} send failed");
                            _messageList.Add("Upgrade failed, please try again!");
                        }));
                        return false;
                    }

                    index += size;
                    // The number wraps from 255 to 0 to fit the one-byte header field.
                    block = (block + 1) & 0xFF;

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // Replaces the previous progress line, added before the loop or in the
                        // last pass, with the new count.
                        _messageList.RemoveAt(_messageList.Count-1);
                        _messageList.Add(string.Format("send {0}/{1}", index, fileSize));
                    }));

                    Thread.Sleep(10);
                }

                // ---------- 5) 结束帧 ----------
                SendByte(EOT);
                // The first EOT is expected to draw a NAK and the second an ACK. The NAK wait's
                // result is ignored, and only the ACK counts toward success.
                WaitChar(NAK, 2000);

                SendByte(EOT);
                bool finished = WaitChar(ACK, 2000);

                SendFinalBlock();   // 最后一帧空数据

                // Success is reported only when the device acknowledged both the end of the file
                // and the empty block that ends the batch.
                finished &= WaitChar(ACK, 2000);
                Thread.Sleep(500);
                if (!finished)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        _messageList.Add("Upgrade failed, please try again!");
                    }));
                    return false;
                }

                Application.Current.Dispatcher.Invoke(new Action(() => {
                    _messageList.Add("Transfer succeeded! Device upgrading automatically...");
                }));
                Console.WriteLine("✅传输成功！设备自动升级中...");


                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error：" + ex.Message);
                return false;
            }
        }

        // ---------------- 公共函数 ----------------

        private void SendFrame0_1K(string fileName, long fileSize)
        {
            // The payload is the ASCII name, a zero byte, then the decimal size in ASCII, with the
            // rest zero. For example, 'fw.bin' of 2500 bytes gives 'fw.bin', 0, '2500'. Under
            // Encoding.ASCII, non-ASCII name characters become '?'.
            byte[] block = new byte[1024];

            byte[] nameBytes = Encoding.ASCII.GetBytes(fileName);
            byte[] sizeBytes = Encoding.ASCII.GetBytes(fileSize.ToString());

            Array.Copy(nameBytes, block, nameBytes.Length);
            // The +1 leaves the zero byte that separates the name from the size.
            Array.Copy(sizeBytes, 0, block, nameBytes.Length + 1, sizeBytes.Length);

            // All three builders share this frame layout: STX, block number, its complement, 1024
            // data bytes, then the CRC high byte and low byte, 1029 bytes in all.
            byte[] full = new byte[3 + 1024 + 2];
            full[0] = STX;
            full[1] = 0x00;
            full[2] = 0xFF;
            Array.Copy(block, 0, full, 3, 1024);

            // The CRC covers only the 1024 data bytes, not the three header bytes.
            ushort crc = CalcCRC(block, 1024);
            full[1027] = (byte)(crc >> 8);
            full[1028] = (byte)(crc & 0xFF);

            _serial.Write(full, 0, full.Length);
        }

        private void SendDataBlock(int block, byte[] data)
        {
            byte[] full = new byte[3 + 1024 + 2];
            full[0] = STX;
            full[1] = (byte)block;
            // The complement lets the receiver verify the number; for example, block 3 gives 0x03
            // and 0xFC.
            full[2] = (byte)~block;
            Array.Copy(data, 0, full, 3, 1024);

            ushort crc = CalcCRC(data, 1024);
            full[1027] = (byte)(crc >> 8);
            full[1028] = (byte)(crc & 0xFF);

            _serial.Write(full, 0, full.Length);
        }

        private void SendFinalBlock()
        {
            // An all-zero block 0, with an empty name, is the YMODEM signal that no further file
            // follows.
            byte[] zero = new byte[1024];

            byte[] full = new byte[3 + 1024 + 2];
            full[0] = STX;
            full[1] = 0x00;
            full[2] = 0xFF;
            Array.Copy(zero, 0, full, 3, 1024);

            ushort crc = CalcCRC(zero, 1024);
            full[1027] = (byte)(crc >> 8);
            full[1028] = (byte)(crc & 0xFF);

            _serial.Write(full, 0, full.Length);
        }

        private void SendByte(byte b)
        {
            _serial.Write(new byte[] { b }, 0, 1);
        }

        /// <summary>
        /// Polls every 5 ms and discards every non-matching byte it reads, returning false once
        /// timeoutMs has passed.
        /// </summary>
        private bool WaitChar(byte target, int timeoutMs)
        {
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalMilliseconds < timeoutMs)
            {
                if (_serial.BytesToRead > 0)
                {
                    int b = _serial.ReadByte();
                    if (b == target)
                        return true;
                }
                Thread.Sleep(5);
            }
            return false;
        }

        /// <summary>
        /// Reads until ACK or NAK arrives and returns it, or -1 on timeout. Other bytes are
        /// discarded.
        /// </summary>
        private int WaitAckOrNak(int timeoutMs)
        {
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalMilliseconds < timeoutMs)
            {
                if (_serial.BytesToRead > 0)
                {
                    int b = _serial.ReadByte();
                    if (b == ACK || b == NAK)
                        return b;
                }
                Thread.Sleep(5);
            }
            return -1;
        }

        /// <summary>
        /// Computes CRC-16 with polynomial 0x1021, start value 0 and no final XOR, most significant
        /// bit first, as YMODEM's CRC mode uses; len must not exceed data.Length.
        /// </summary>
        private ushort CalcCRC(byte[] data, int len)
        {
            ushort crc = 0;
            for (int i = 0; i < len; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc <<= 1;
                }
            }
            return crc;
        }
    }

}
