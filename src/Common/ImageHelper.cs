/*
 * Builds labelled QR-code images with WPF. QRCoder encodes the text into PNG bytes, which are
 * decoded into a bitmap and drawn as a 65-pixel square centered on a background, with a caption
 * strip beneath; the result can be saved as PNG. The background comes from a file or, when the
 * path is blank or missing, from a generated 100x100 white bitmap. Every bitmap these methods
 * return is frozen, so it can be passed to other threads.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder; // 引用 QRCoder 库

namespace CyviRio.Common
{
    /// <summary>
    /// WPF 图片处理工具类：生成带中间图标的二维码并保存
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// 生成二维码并与背景图、底部文字合成为BitmapSource
        /// </summary>
        /// <param name="backgroundImage">背景图</param>
        /// <param name="qrText">二维码文本</param>
        /// <param name="bottomText">底部文字</param>
        /// <returns>合成后的BitmapSource</returns>
        public static BitmapSource CombineQRCodeImage(BitmapSource backgroundImage, string qrText, string bottomText)
        {
            // 1. 生成二维码
            byte[] qrCodeBytes = GenerateQRCodeBytes(qrText, 65);

            //将byte转换成Source
            BitmapSource qrCodeSource = BytesToBitmapSource(qrCodeBytes);

            // 2. 合并图标和二维码
            return CombineImageInternal(backgroundImage, qrCodeSource, bottomText, 65, 30);
        }

        /// <summary>
        /// 生成二维码（动态大小，适应长文本）
        /// </summary>
        /// <param name="content">二维码内容</param>
        /// <param name="pixelsPerModule">每个二维码模块的像素数</param>
        /// <returns>二维码字节数组</returns>
        private static byte[] GenerateQRCodeBytes(string content, int pixelsPerModule)
        {
            // 创建二维码生成器
            QRCodeGenerator qrGenerator = new QRCodeGenerator();

            // 生成二维码数据，使用中等纠错级别（M=15%纠错）
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);

            // 使用 PngByteQRCode（需项目引用 QRCoder）
            PngByteQRCode qrCode = new PngByteQRCode(qrCodeData);

            // 动态生成PNG字节数组
            byte[] qrCodeBytes = qrCode.GetGraphic(pixelsPerModule);

            // 释放资源
            qrCode.Dispose();
            qrCodeData.Dispose();
            qrGenerator.Dispose();

            // The PNG's side grows with the QR version the content needs, at pixelsPerModule
            // pixels per module. CombineQRCodeImage passes 65 and then draws the result into a
            // 65-pixel square, so this value only sets sharpness, not final size.
            return qrCodeBytes;
        }

        // byte[] 转 BitmapSource
        public static BitmapSource BytesToBitmapSource(byte[] imageBytes)
        {
            using (MemoryStream ms = new MemoryStream(imageBytes))
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad makes EndInit decode the whole stream at once, which lets the
                // MemoryStream be disposed when the using block exits while the returned image
                // stays usable.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // 冻结提高性能
                return bitmapImage;
            }
        }


        /// <summary>
        /// 调整BitmapSource大小
        /// </summary>
        private static BitmapSource ResizeImage(BitmapSource source, int newWidth, int newHeight)
        {
            ScaleTransform scale = new ScaleTransform(
                (double)newWidth / source.PixelWidth,
                (double)newHeight / source.PixelHeight);

            return new TransformedBitmap(source, scale);
        }

        /// <summary>
        /// 合并背景图、图标和文字 - WPF实现
        /// </summary>
        /// <param name="bg">背景图</param>
        /// <param name="icon">中间图标</param>
        /// <param name="text">底部文字</param>
        /// <param name="iconSize">图标大小</param>
        /// <param name="textHeight">文字区域高度</param>
        /// <returns>合并后的图片</returns>
        private static BitmapSource CombineImageInternal(BitmapSource bg, BitmapSource icon,
                                                       string text, int iconSize, int textHeight)
        {
            // 计算最终图片尺寸
            int width = bg.PixelWidth;
            // The canvas keeps the background's pixel width and adds a caption strip of textHeight
            // below it; a 100x100 background with textHeight 30 gives a 100x130 result.
            int height = bg.PixelHeight + textHeight;

            // 创建绘图视觉对象
            DrawingVisual drawingVisual = new DrawingVisual();

            // Coordinates are in device-independent units. Because the target bitmap is created at
            // 96 DPI, one unit is one pixel, and the background is drawn at its pixel size
            // whatever DPI it carries.
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                // 绘制背景图
                drawingContext.DrawImage(bg, new Rect(0, 0, bg.PixelWidth, bg.PixelHeight));

                // 计算图标绘制位置（居中）
                double iconX = (width - iconSize) / 2;
                // The difference is halved in integer arithmetic before it becomes a double, so an
                // odd difference rounds down: a 100-pixel-wide background with a 65 icon gives
                // iconX = 35 / 2 = 17.
                double iconY = (bg.PixelHeight - iconSize) / 2;

                // 绘制中间图标
                drawingContext.DrawImage(icon, new Rect(iconX, iconY, iconSize, iconSize));

                // 1. 获取当前 DPI
                var dpi = VisualTreeHelper.GetDpi(drawingVisual).PixelsPerDip;

                // 2. 传入 DPI 参数
                FormattedText formattedText = new FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("宋体"),
                    12,
                    Brushes.Black,
                    dpi // 核心：传入 DPI
                );

                // 计算文字位置（水平居中）
                double textX = (width - formattedText.Width) / 2;
                // The caption is centered in the strip using the measured text size; with a
                // 100-pixel background, a 30 strip and text 16 high, textY = 100 + 7 = 107. Text
                // wider than the image gets a negative textX and is cut off at both edges.
                double textY = bg.PixelHeight + (textHeight - formattedText.Height) / 2;

                // 绘制文字
                drawingContext.DrawText(formattedText, new Point(textX, textY));
            }

            // 将绘图视觉对象转换为位图
            RenderTargetBitmap renderTarget = new RenderTargetBitmap(
                width, height, 96, 96, PixelFormats.Pbgra32);

            // The visual's content is committed when the DrawingContext above is closed by its
            // using block, so rendering must come after that block.
            renderTarget.Render(drawingVisual);
            renderTarget.Freeze(); // 冻结提高性能

            return renderTarget;
        }

        /// <summary>
        /// 可选：加载外部图片，若不存在则返回白色背景图
        /// </summary>
        /// <param name="path">图片路径</param>
        /// <returns>BitmapSource</returns>
        public static BitmapSource LoadImage(string path = null)
        {
            // 若路径为空或文件不存在，创建白色背景图
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                // A blank or missing path is not an error: the caller gets a plain white 100x100
                // bitmap, which CombineImageInternal then extends with the caption strip.
                return CreateWhiteBackgroundBitmap(100, 100); // 默认100x100白色图（可调整）
            }

            // 加载外部图片
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file completely during EndInit, so the file is not held open after
            // this method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // A relative path is resolved against the working directory, as File.Exists above
            // resolves it, because the Uri must be absolute.
            bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Renders a white rectangle into a 96-DPI bitmap, so the bitmap's pixel size equals the
        /// requested width and height.
        /// </summary>
        private static BitmapSource CreateWhiteBackgroundBitmap(int width, int height)
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                // 绘制白色矩形
                drawingContext.DrawRectangle(
                    brush: Brushes.White,    // 白色填充
                    pen: null,               // 无边框
                    rectangle: new Rect(0, 0, width, height)
                );
            }

            RenderTargetBitmap renderTarget = new RenderTargetBitmap(
                width, height, 96, 96, PixelFormats.Pbgra32);
            renderTarget.Render(drawingVisual);
            renderTarget.Freeze();
            return renderTarget;
        }

        /// <summary>
        /// 将 BitmapSource 以PNG格式保存到本地文件
        /// </summary>
        /// <param name="bitmapSource">要保存的BitmapSource（如QR码Source）</param>
        /// <param name="saveFilePath">本地保存路径（如 "D:\\QR2D\\qrcode.png"）</param>
        /// <exception cref="ArgumentNullException">参数为空</exception>
        /// <exception cref="UnauthorizedAccessException">无路径写入权限</exception>
        /// <exception cref="IOException">文件写入IO异常</exception>
        public static void SaveBitmapSourceToFile(BitmapSource bitmapSource, string saveFilePath)
        {
            // 入参校验
            if (bitmapSource == null) throw new ArgumentNullException(nameof(bitmapSource));
            // An empty string is rejected with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(saveFilePath)) throw new ArgumentNullException(nameof(saveFilePath));

            // 创建PNG位图编码器
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

            // 写入文件（using自动释放资源）
            using (var fileStream = new FileStream(saveFilePath, FileMode.Create))
            {
                // FileMode.Create overwrites any existing file at the path, and the encoder writes
                // the single PNG frame added above.
                encoder.Save(fileStream);
            }
        }
    }
}
