// Stand-in for the billing service that the Pay dialog calls (plans, orders, order status), for
// running and testing DigitalWM where that service can't be had. It keeps orders in memory, draws a
// placeholder picture in place of a real QR code, and never marks an order paid: it answers unpaid.
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace PayServer
{
    public class Order
    {
        public string OrderId { get; set; }
        public string Status { get; set; }
        public string PayStatus { get; set; }
        public string PlanId { get; set; }
        public string Subject { get; set; }
        public double TotalAmount { get; set; }
        public string UserId { get; set; }
        public string PaymentType { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class PayServer
    {
        private static readonly JArray Plans = JArray.FromObject(new[]
        {
            new { plan_id = "month", name = "月度会员", description = "30 天", price = 19.9, duration = 30 },
            new { plan_id = "quarter", name = "季度会员", description = "90 天", price = 49.9, duration = 90 },
            new { plan_id = "year", name = "年度会员", description = "365 天", price = 168.0, duration = 365 }
        });

        private static readonly JsonSerializerSettings CamelCase = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly HttpListener listener = new HttpListener();

        public ConcurrentDictionary<string, Order> Orders { get; } = new ConcurrentDictionary<string, Order>();

        public PayServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            new PayServer(prefix).Start();
            Console.WriteLine("支付服务替身已启动: " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Handle(context);
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string method = context.Request.HttpMethod;
            Order order;
            if (method == "GET" && path == "/api/plans")
            {
                Answer(context, 200, Plans.ToString());
            }
            else if (method == "POST" && path == "/api/orders")
            {
                CreateOrder(context);
            }
            else if (method == "GET" && path.StartsWith("/api/orders/"))
            {
                if (Orders.TryGetValue(path.Substring("/api/orders/".Length), out order))
                {
                    Answer(context, 200, JsonConvert.SerializeObject(order, CamelCase));
                }
                else
                {
                    Error(context, 404, "订单不存在");
                }
            }
            else
            {
                Error(context, 404, "接口不存在");
            }
        }

        private void CreateOrder(HttpListenerContext context)
        {
            JObject request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                request = JObject.Parse(reader.ReadToEnd());
            }
            string paymentType = (string)request["payment_type"];
            JToken plan = null;
            foreach (JToken candidate in Plans)
            {
                if ((string)candidate["plan_id"] == (string)request["plan_id"])
                {
                    plan = candidate;
                }
            }
            if (plan == null)
            {
                Error(context, 400, "套餐不存在");
                return;
            }
            if (paymentType != "ALIPAY" && paymentType != "WECHAT")
            {
                Error(context, 400, "不支持的支付方式");
                return;
            }

            var order = new Order
            {
                OrderId = "ORD" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant(),
                Status = "CREATED",
                PayStatus = "UNPAID",
                PlanId = (string)plan["plan_id"],
                Subject = (string)plan["name"],
                TotalAmount = (double)plan["price"],
                UserId = (string)request["userId"],
                PaymentType = paymentType,
                CreatedAt = DateTime.Now
            };
            Orders[order.OrderId] = order;

            var answer = new JObject
            {
                ["order_id"] = order.OrderId,
                ["status"] = order.Status,
                ["expire_at"] = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds()
            };
            answer[paymentType == "ALIPAY" ? "alipay_qr_code" : "wechat_qr_code"] = Placeholder(order.OrderId);
            Answer(context, 200, answer.ToString());
        }

        // A 12x12 grid of cells taken from the bits of the order id's hash: a stand-in picture, not a QR code.
        private static string Placeholder(string orderId)
        {
            byte[] bits = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(orderId));
            using (var bitmap = new Bitmap(120, 120))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                for (int cell = 0; cell < 144; cell++)
                {
                    if ((bits[cell / 8 % bits.Length] >> (cell % 8) & 1) == 1)
                    {
                        graphics.FillRectangle(Brushes.Black, cell % 12 * 10, cell / 12 * 10, 10, 10);
                    }
                }
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        private static void Error(HttpListenerContext context, int status, string message)
        {
            Answer(context, status, new JObject { ["error"] = message }.ToString());
        }

        private static void Answer(HttpListenerContext context, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
