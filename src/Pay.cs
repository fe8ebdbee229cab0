/*
 * Windows Forms dialog that buys a plan from a payment service: on load it fetches the plan list
 * into a combo box, and the create-order button posts the chosen plan and payment method, shows
 * the returned Base64 QR image and starts a five-second poll. Each tick queries the order, and
 * once its pay status reads PAID it stops polling, marks the dialog OK, stores the order id and
 * closes. Changing plan or payment method drops the current order, which turns later ticks into
 * no-ops. Polling errors go to a daily log file, not message boxes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DigitalWM
{
    public class Pay : Form
    {
        /// <summary>
        /// Filled in the same order as the combo box items, so cmbDuration.SelectedIndex indexes
        /// straight into this list; stays null if loading fails or returns an empty body.
        /// </summary>
        private List<Plan> plans;
        /// <summary>
        /// A fresh GUID per form instance, sent as the user id of every order this dialog creates.
        /// </summary>
        private string userId;
        /// <summary>
        /// Order whose QR code is on screen; null means there is nothing to poll, and Timer_Tick
        /// returns early.
        /// </summary>
        private OrderResponse currentOrder;
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// Set only when polling sees a PAID order, just before the form closes with DialogResult
        /// OK.
        /// </summary>
        public string OrderId { get; set; }

        /// <summary>
        /// Only plan_id needs an explicit name; the other properties bind through Json.NET's
        /// case-insensitive name matching.
        /// </summary>
        public class Plan
        {
            [JsonProperty("plan_id")]
            public string PlanId { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public double Price { get; set; }
            public int Duration { get; set; }
        }

        /// <summary>
        /// The QR fields are treated as Base64 image data and decoded by ConvertBase64ToImage.
        /// </summary>
        public class OrderResponse
        {
            [JsonProperty("order_id")]
            public string OrderId { get; set; }

            public string Status { get; set; }

            [JsonProperty("wechat_qr_code")]
            public string WechatQrCode { get; set; }

            [JsonProperty("alipay_qr_code")]
            public string AlipayQrCode { get; set; }

            public long ExpireAt { get; set; }
        }

        /// <summary>
        /// Only PayStatus and OrderId are read by this form.
        /// </summary>
        public class OrderStatusResponse
        {
            public int Id { get; set; }
            public string OrderId { get; set; }
            public string Status { get; set; }
            public string PayStatus { get; set; }
            public string PlanId { get; set; }
            public string Subject { get; set; }
            public string Description { get; set; }
            public double TotalAmount { get; set; }
            public string UserId { get; set; }
            public string Remark { get; set; }
            public DateTime? CreatedAt { get; set; }
            public DateTime? UpdatedAt { get; set; }
            public DateTime? ExpiredAt { get; set; }
            public DateTime? PaidAt { get; set; }
            public string PaymentType { get; set; }
            public string PaymentNo { get; set; }
            public string TradeNo { get; set; }
        }

        public Pay()
        {
            InitializeComponent();
            userId = Guid.NewGuid().ToString();
            // Plans are fetched in the Load handler, which awaits the request, so the form can
            // appear before the list is filled.
            this.Load += Pay_Load;
            // Created stopped; only a successful order creation starts it.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 5000; // 每 5 秒检查一次支付状态
            timer.Tick += Timer_Tick;
        }

        private async void Pay_Load(object sender, EventArgs e)
        {
            await LoadPlansAsync();
        }

        private async Task LoadPlansAsync()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    string jsonResponse = await client.GetStringAsync($"{Properties.Settings.Default.PayServiceUrl}/api/plans");
                    // An empty body leaves plans and the combo box unchanged.
                    if (!string.IsNullOrEmpty(jsonResponse))
                    {
                        plans = JsonConvert.DeserializeObject<List<Plan>>(jsonResponse);
                        cmbDuration.Items.Clear();
                        foreach (var plan in plans)
                        {
                            // Price uses default double formatting here, so a price of 9.9 shows
                            // as ¥9.9, while the amount label pads it to ¥9.90.
                            cmbDuration.Items.Add($"{plan.Name} (¥{plan.Price})");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载套餐信息失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void BtnCreateOrder_Click(object sender, EventArgs e)
        {
            // Guards against indexing plans before a list has been loaded or a plan chosen.
            if (cmbDuration.SelectedIndex < 0 || plans == null)
            {
                MessageBox.Show("请先选择一个套餐", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!rbAlipay.Checked && !rbWechat.Checked)
            {
                MessageBox.Show("请选择支付方式", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var selectedPlan = plans[cmbDuration.SelectedIndex];

            // payment_type follows rbAlipay alone, so any state with Alipay unchecked is sent as
            // WECHAT; the check above limits that to WeChat being chosen.
            var jsonRequest = JsonConvert.SerializeObject(new
            {
                userId = userId,
                subject = selectedPlan.Name,
                description = selectedPlan.Description,
                plan_id = selectedPlan.PlanId,
                quantity = 1,
                coupon_code = "NEWYEAR2024",
                payment_type = rbAlipay.Checked ? "ALIPAY" : "WECHAT",
                currency = "CNY",
                simulate_mode = false,
                remark = "黑色星期五活动订单"
            },Formatting.Indented);
            Console.WriteLine("请求参数：");
            Console.WriteLine(jsonRequest);

            try
            {
                using (var client = new HttpClient())
                {
                    var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync($"{Properties.Settings.Default.PayServiceUrl}/api/orders", content);

                    if (response.IsSuccessStatusCode)
                    {
                        string jsonResponse = await response.Content.ReadAsStringAsync();
                        currentOrder = JsonConvert.DeserializeObject<OrderResponse>(jsonResponse);

                        // The QR code for the chosen method must be present; the other method's
                        // code is not checked.
                        if (currentOrder == null || 
                            (rbAlipay.Checked && string.IsNullOrEmpty(currentOrder.AlipayQrCode)) || 
                            (!rbAlipay.Checked && string.IsNullOrEmpty(currentOrder.WechatQrCode)))
                        {
                            MessageBox.Show("二维码数据为空，无法生成二维码", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        string qrCodeBase64 = rbAlipay.Checked ? currentOrder.AlipayQrCode : currentOrder.WechatQrCode;
                        // ConvertBase64ToImage returns null on malformed Base64, leaving the
                        // picture box blank while polling still starts.
                        pictureBoxQRCode.Image = ConvertBase64ToImage(qrCodeBase64);
                        timer.Start(); // 启动定时器
                    }
                    else
                    {
                        // The response body is shown with the reason phrase so the service's own
                        // error details reach the user.
                        string errorContent = await response.Content.ReadAsStringAsync();
                        MessageBox.Show($"创建订单失败: {response.ReasonPhrase}\n错误详情: {errorContent}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"创建订单失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CmbDuration_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Switching plans invalidates the displayed order; clearing currentOrder leaves the
            // timer running but makes each tick return at once.
            if (currentOrder != null)
            {
                MessageBox.Show("您已修改套餐，请重新创建订单", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                currentOrder = null;
                pictureBoxQRCode.Image = null;
            }

            // The label always shows two decimals, e.g. a price of 12 reads ¥12.00.
            if (cmbDuration.SelectedIndex >= 0 && plans != null)
            {
                var selectedPlan = plans[cmbDuration.SelectedIndex];
                lblAmount.Text = $"金额: ¥{selectedPlan.Price:F2}";
            }
        }

        private void PaymentMethod_CheckedChanged(object sender, EventArgs e)
        {
            // Switching radio buttons fires this twice, once for the button losing its check and
            // once for the one gaining it; the first call clears the order, so the message appears
            // only once.
            if (currentOrder != null)
            {
                MessageBox.Show("您已修改支付方式，请重新创建订单", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                currentOrder = null;
                pictureBoxQRCode.Image = null;
            }
        }

        private async void Timer_Tick(object sender, EventArgs e)
        {
            // Ticks keep arriving after an order is dropped, so this early return is what keeps
            // them from querying.
            if (currentOrder == null)
                return;

            try
            {
                using (var client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync($"{Properties.Settings.Default.PayServiceUrl}/api/orders/{currentOrder.OrderId}");
                    // HTTP failures are logged and skipped; the next tick retries the same order.
                    if (!response.IsSuccessStatusCode)
                    {
                        LogPollingError($"查询支付状态失败: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                        return;
                    }

                    string responseContent = await response.Content.ReadAsStringAsync();
                    var orderStatusResponse = JsonConvert.DeserializeObject<OrderStatusResponse>(responseContent);

                    if (orderStatusResponse == null)
                    {
                        LogPollingError("查询支付状态失败: 返回内容为空");
                        return;
                    }

                    // Any other pay status leaves the timer running for another query five seconds
                    // later.
                    if (orderStatusResponse.PayStatus == "PAID")
                    {
                        // Stopped before the message box because the timer keeps ticking while
                        // that modal box is open, and another PAID reply would show the message
                        // again.
                        timer.Stop();
                        MessageBox.Show("支付成功！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        this.DialogResult = DialogResult.OK; // 设置 DialogResult 属性
                        OrderId = orderStatusResponse.OrderId; // 设置 OrderId 属性
                        // DialogResult and OrderId are both set before Close, so code that reads
                        // them after the form closes sees the paid order.
                        this.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogPollingError($"查询支付状态失败: {ex.Message}");
                // 静默失败，等待下一次轮询
            }
        }

        private void LogPollingError(string message)
        {
            try
            {
                // Logs sit beside the executable in a logs folder, one file per day named pay_
                // plus the date in yyyy-MM-dd form, each line prefixed with a timestamp.
                string logDirectory = Path.Combine(Application.StartupPath, "logs");
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                string logFilePath = Path.Combine(logDirectory, $"pay_{DateTime.Now:yyyy-MM-dd}.log");
                string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(logFilePath, logLine);
            }
            catch
            {
                // 忽略日志写入失败，避免影响支付流程
            }
        }

        private Image ConvertBase64ToImage(string base64String)
        {
            // BtnCreateOrder_Click checks the QR string before calling, so this throw is not
            // reached from there.
            if (string.IsNullOrEmpty(base64String))
            {
                throw new ArgumentException("Base64 字符串不能为空", nameof(base64String));
            }

            try
            {
                byte[] imageBytes = Convert.FromBase64String(base64String);
                using (var ms = new MemoryStream(imageBytes))
                {
                    return Image.FromStream(ms);
                }
            }
            catch (FormatException ex)
            {
                // Only a Base64 format error is caught here; an exception from Image.FromStream on
                // bytes that are not an image reaches the catch in BtnCreateOrder_Click.
                MessageBox.Show($"Base64 字符串格式无效: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Neither radio button starts checked, matching the payment-method check in
        /// BtnCreateOrder_Click, and both share one CheckedChanged handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.cmbDuration = new System.Windows.Forms.ComboBox();
            this.lblAmount = new System.Windows.Forms.Label();
            this.rbAlipay = new System.Windows.Forms.RadioButton();
            this.rbWechat = new System.Windows.Forms.RadioButton();
            this.pictureBoxQRCode = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnCreateOrder = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxQRCode)).BeginInit();
            this.SuspendLayout();
            // 
            // cmbDuration
            // 
            this.cmbDuration.Location = new System.Drawing.Point(146, 22);
            this.cmbDuration.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.cmbDuration.Name = "cmbDuration";
            this.cmbDuration.Size = new System.Drawing.Size(290, 23);
            this.cmbDuration.TabIndex = 0;
            this.cmbDuration.SelectedIndexChanged += new System.EventHandler(this.CmbDuration_SelectedIndexChanged);
            // 
            // lblAmount
            // 
            this.lblAmount.Location = new System.Drawing.Point(11, 24);
            this.lblAmount.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblAmount.Name = "lblAmount";
            this.lblAmount.Size = new System.Drawing.Size(128, 25);
            this.lblAmount.TabIndex = 1;
            this.lblAmount.Text = "请选择购买期限";
            // 
            // rbAlipay
            // 
            this.rbAlipay.Location = new System.Drawing.Point(148, 70);
            this.rbAlipay.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.rbAlipay.Name = "rbAlipay";
            this.rbAlipay.Size = new System.Drawing.Size(116, 30);
            this.rbAlipay.TabIndex = 2;
            this.rbAlipay.Text = "支付宝";
            this.rbAlipay.CheckedChanged += new System.EventHandler(this.PaymentMethod_CheckedChanged);
            // 
            // rbWechat
            // 
            this.rbWechat.Location = new System.Drawing.Point(320, 70);
            this.rbWechat.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.rbWechat.Name = "rbWechat";
            this.rbWechat.Size = new System.Drawing.Size(77, 30);
            this.rbWechat.TabIndex = 3;
            this.rbWechat.Text = "微信";
            this.rbWechat.CheckedChanged += new System.EventHandler(this.PaymentMethod_CheckedChanged);
            // 
            // pictureBoxQRCode
            // 
            this.pictureBoxQRCode.Location = new System.Drawing.Point(219, 175);
            this.pictureBoxQRCode.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.pictureBoxQRCode.Name = "pictureBoxQRCode";
            this.pictureBoxQRCode.Size = new System.Drawing.Size(178, 167);
            this.pictureBoxQRCode.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxQRCode.TabIndex = 4;
            this.pictureBoxQRCode.TabStop = false;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(13, 78);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(128, 25);
            this.label1.TabIndex = 5;
            this.label1.Text = "请选择支付方式";
            // 
            // btnCreateOrder
            // 
            this.btnCreateOrder.Location = new System.Drawing.Point(462, 70);
            this.btnCreateOrder.Name = "btnCreateOrder";
            this.btnCreateOrder.Size = new System.Drawing.Size(141, 30);
            this.btnCreateOrder.TabIndex = 6;
            this.btnCreateOrder.Text = "创建订单";
            this.btnCreateOrder.Click += new System.EventHandler(this.BtnCreateOrder_Click);
            // 
            // Pay
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(650, 395);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmbDuration);
            this.Controls.Add(this.lblAmount);
            this.Controls.Add(this.rbAlipay);
            this.Controls.Add(this.rbWechat);
            this.Controls.Add(this.pictureBoxQRCode);
            this.Controls.Add(this.btnCreateOrder);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.MaximizeBox = false;
            this.Name = "Pay";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "支付";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxQRCode)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Controls created and wired in InitializeComponent; the handlers above read them
        /// directly.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbDuration;
        private System.Windows.Forms.Label lblAmount;
        private System.Windows.Forms.RadioButton rbAlipay;
        private System.Windows.Forms.RadioButton rbWechat;
        private System.Windows.Forms.PictureBox pictureBoxQRCode;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnCreateOrder;
    }
}
