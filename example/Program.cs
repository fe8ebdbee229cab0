/*
 * Builds a demo window with four controls: a toggle-mode ShapeButton that swaps between two star
 * pictures, a label, a TransparentText and a button that opens the Pay dialog. The ShapeButton's
 * Click and PushAction handlers each update their own captured local (clicks, pushed). Both then
 * call show, so the label always reports the latest value of both. The optional licence check runs
 * before the form is built, so its message box appears first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DigitalWM.Login_1;
using Newtonsoft.Json;

namespace DigitalWM.Example
{
    /// <summary>
    /// 示例：一个窗体上的乒乓键 ShapeButton、TransparentText 和打开 Pay 的购买按钮。
    /// 给出公钥路径和许可证 JSON 路径两个参数时，先显示 LicenseVerifier.Verify 的结果。
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Any other number of arguments, including one or three, skips the licence check
            // entirely.
            if (args.Length == 2)
            {
                // A missing file or malformed JSON throws here, before the form exists, and ends
                // the program.
                var licenseData = JsonConvert.DeserializeObject<LicenseData>(File.ReadAllText(args[1]));
                bool valid = new LicenseVerifier(args[0]).Verify(licenseData);
                MessageBox.Show(valid ? "许可证有效" : "许可证无效", "许可证");
            }

            var form = new Form { Text = "DigitalWM 示例", ClientSize = new Size(360, 240) };
            var state = new Label { Location = new Point(130, 20), AutoSize = true, Text = "状态: 弹起" };
            var shapeButton = new ShapeButton
            {
                Location = new Point(20, 20),
                ToggleButton = true,
                Image = Star(Color.SteelBlue),
                MouseDownImage = Star(Color.OrangeRed)
            };
            // These locals are captured by the handlers below, so they live as long as the form
            // and are shared between the Click and PushAction handlers.
            bool pushed = false;
            int clicks = 0;
            Action show = () => state.Text = $"状态: {(pushed ? "按下" : "弹起")}，点击 {clicks} 次";
            shapeButton.Click += (sender, e) => { clicks++; show(); };
            shapeButton.PushAction += (sender, e) => { pushed = e.Pushed; show(); };

            var text = new TransparentText { Location = new Point(20, 140), Width = 320 };
            var buy = new Button { Location = new Point(20, 180), Text = "购买" };
            buy.Click += (sender, e) =>
            {
                // A form shown with ShowDialog is only hidden when closed, not disposed, so using
                // releases it once the dialog returns.
                using (var pay = new Pay())
                {
                    // Only an OK result shows the order id; any other result closes the dialog
                    // without a message.
                    if (pay.ShowDialog(form) == DialogResult.OK)
                    {
                        MessageBox.Show($"订单号: {pay.OrderId}", "购买完成");
                    }
                }
            };

            form.Controls.AddRange(new Control[] { shapeButton, state, text, buy });
            Application.Run(form);
        }

        // A five-pointed star on a white background; the top-left pixel is the background.
        private static Bitmap Star(Color color)
        {
            var points = new PointF[10];
            // Even indexes are outer tips with radius 50 and odd ones inner corners with radius
            // 20, stepping 36 degrees from -90: i = 0 gives the top tip at (50, 2), and i = 1
            // gives about (61.8, 35.8).
            for (int i = 0; i < 10; i++)
            {
                double angle = Math.PI * i / 5 - Math.PI / 2;
                float radius = i % 2 == 0 ? 50 : 20;
                // The centre sits at (50, 52), so the lowest tips (i = 4 and 6) reach y of about
                // 92.5 and the whole star fits inside the 100x100 bitmap.
                points[i] = new PointF(50 + radius * (float)Math.Cos(angle), 52 + radius * (float)Math.Sin(angle));
            }
            var bitmap = new Bitmap(100, 100);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // A new Bitmap starts fully transparent, so Clear makes everything outside the
                // star opaque white.
                graphics.Clear(Color.White);
                graphics.FillPolygon(new SolidBrush(color), points);
            }
            return bitmap;
        }
    }
}
