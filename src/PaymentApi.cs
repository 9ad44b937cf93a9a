/*
 * Client for the loyalty server's HTTP JSON API: it looks up clients, has the server price an
 * order with points, reserves and cancels points, sends the finished check and pulls discount
 * changes. Every call serializes an anonymous request through POST or POSTLong. These build the
 * URL from the server setting, add the bearer token and report failure through an out error string
 * instead of throwing. Most callers return null when error is non-empty and only otherwise
 * deserialize the response text into the matching response type.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Resto.Front.Api.M2Plugin
{
    public static class PaymentApi
    {
        /// <summary>
        /// Sends request as indented JSON with null properties dropped and returns the response
        /// body, or null with error set. An HTTP error reply's body becomes error as is, with no
        /// operator message. A failure with no reply sets error to the exception message and also
        /// shows it to the operator. Any other exception is only logged.
        /// </summary>
        private static string POST(object request, string path, out string error)
        {
            try
            {
                var data = JsonConvert.SerializeObject(
                    request,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.Indented
                    });

                // Trimming at the join means a server value ending in '/' and a path starting with
                // '/' still meet with exactly one slash.
                string url =
                    $"{Properties.Settings.Default.server.TrimEnd('/')}/{path.TrimStart('/')}";

                // MyWebClient applies the request_timeout setting to this call.
                var webClient = new MyWebClient();
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Encoding = Encoding.UTF8;
                // The single-string Add form parses "name: value", so this sets the Authorization
                // header to a bearer token.
                webClient.Headers.Add("Authorization: Bearer " + Properties.Settings.Default.token);
                PluginContext.Log.Info(url);
                PluginContext.Log.Info(data);
                var response = webClient.UploadString(url, "POST", data);

                PluginContext.Log.Info(response);

                // A null error is what tells callers the call succeeded.
                error = null;

                return response;
            }
            catch (WebException ex)
            {
                // Response is null when no HTTP reply arrived, as on a timeout, and the ?. then
                // yields a null stream.
                Stream stream = ex.Response?.GetResponseStream();
                if (stream != null)
                {
                    var web_response = new StreamReader(stream).ReadToEnd();

                    PluginContext.Log.Info(web_response);

                    error = web_response;
                    return null;
                }
                error = ex.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, M2Plugin.PluginName);
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());

                error = ex.Message;

                return null;
            }
        }

        /// <summary>
        /// Same as POST except that it uses a plain WebClient, so the request_timeout setting is
        /// not applied; GetDiscounts uses it.
        /// </summary>
        static string POSTLong(object request, string path, out string error)
        {
            try
            {
                var data = JsonConvert.SerializeObject(
                    request,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.Indented
                    });

                

                string url =
                    $"{Properties.Settings.Default.server.TrimEnd('/')}/{path.TrimStart('/')}";

                var webClient = new WebClient();
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers.Add("Authorization: Bearer " + Properties.Settings.Default.token);

                PluginContext.Log.Info(url);
                PluginContext.Log.Info(data);

                var response = webClient.UploadString(url, "POST", data);

                PluginContext.Log.Info(response);

                error = null;

                return response;
            }
            catch (WebException ex)
            {
                Stream stream = ex.Response?.GetResponseStream();
                if (stream != null)
                {
                    var web_response = new StreamReader(stream).ReadToEnd();

                    PluginContext.Log.Info(web_response);

                    error = web_response;
                    return null;
                }
                error = ex.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, M2Plugin.PluginName);
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());

                error = ex.Message;

                return null;
            }
        }

        /// <summary>
        /// Looks up a client by code. Any failure, a deserialization error included, returns null
        /// with error set.
        /// </summary>
        internal static ClientResponse GetClient(string code, out string error)
        {
            try
            {
                string response = POST(new
                {
                    code
                }, @"/MASP/MSV2/Farm/Iiko/Client/ReadForCashReg", out error);

                if (!string.IsNullOrEmpty(error))
                    return null;

                return JsonConvert.DeserializeObject<ClientResponse>(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());

                error = ex.Message;

                return null;
            }
        }

        /// <summary>
        /// Asks the server how the order's rows price out with points. With points null, the claim
        /// is the smaller of the unpaid remainder minus one and the client's balance. For example,
        /// ResultSum 500, ProcessedPaymentsSum 100 and 1000 points available give min(399, 1000) =
        /// 399, while no client or no balance gives min(399, 0) = 0. Deserialization exceptions are
        /// not caught here.
        /// </summary>
        internal static PurchaseResponse GetPurchase(IOrder order, ClientResponse client, out string error, decimal? points = null)
        {


            string response = POST(new
            {
                evotor_sum_id = Properties.Settings.Default.sale_place,
                cliam_points = points ?? Math.Min(order.ResultSum - order.ProcessedPaymentsSum - 1, client?.data?.PointAvailable ?? 0),
                client_id = client?.data?.OID,
                purchase = GetRows(order, 1)
            }, @"/MASP/MSV2/Farm/Iiko/Client/CheckSumForCashReg", out error);

            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<PurchaseResponse>(response);
        }

        /// <summary>
        /// Posts a finished check; request can be any object and is serialized as is, with nulls
        /// dropped.
        /// </summary>
        internal static BaseResponse SendPurchase(object request, out string error)
        {
            string response = POST(request, @"/MASP/MSV2/Farm/Iiko/CashCheck/Create", out error);

            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<BaseResponse>(response);
        }

        /// <summary>
        /// Flattens an order into server rows: each product item followed by its assigned
        /// modifiers, then each compound item. A compound gives its primary component and
        /// modifiers, its secondary component and modifiers when present, then its common
        /// modifiers. All product items come before all compound items, whatever their order in
        /// order.Items. Each row carries product id, position id, amount as NeedValue and price.
        /// </summary>
        public static List<Row> GetRows(IOrder order, decimal scale)
        {
            scale = 1;
            var rows = new List<Row>();

            foreach (var item in order.Items.OfType<IOrderProductItem>())
            {
                rows.Add(new Row
                {
                    ArticleUID = item.Product.Id.ToString(),
                    PositionUID = item.Id,
                    NeedValue = item.Amount,
                    Price = item.Price * scale
                });

                foreach (var modifier in item.AssignedModifiers)
                {
                    rows.Add(new Row
                    {
                        ArticleUID = modifier.Product.Id.ToString(),
                        PositionUID = modifier.Id,
                        NeedValue = modifier.Amount,
                        Price = modifier.Price * scale
                    });
                }
            }

            foreach (var compound in order.Items.OfType<IOrderCompoundItem>())
            {
                rows.Add(new Row
                {
                    ArticleUID = compound.PrimaryComponent.Product.Id.ToString(),
                    PositionUID = compound.PrimaryComponent.Id,
                    NeedValue = compound.Amount,
                    Price = compound.PrimaryComponent.Price * scale
                });

                foreach (var modifier in compound.PrimaryComponent.Modifiers)
                {
                    rows.Add(new Row
                    {
                        ArticleUID = modifier.Product.Id.ToString(),
                        PositionUID = modifier.Id,
                        NeedValue = modifier.Amount,
                        Price = modifier.Price * scale
                    });
                }

                // Both halves take the compound's Amount rather than an amount of their own.
                if (compound.SecondaryComponent != null)
                {
                    rows.Add(new Row
                    {
                        ArticleUID = compound.SecondaryComponent.Product.Id.ToString(),
                        PositionUID = compound.SecondaryComponent.Id,
                        NeedValue = compound.Amount,
                        Price = compound.SecondaryComponent.Price * scale
                    });

                    foreach (var modifier in compound.SecondaryComponent.Modifiers)
                    {
                        rows.Add(new Row
                        {
                            ArticleUID = modifier.Product.Id.ToString(),
                            PositionUID = modifier.Id,
                            NeedValue = modifier.Amount,
                            Price = modifier.Price * scale
                        });
                    }
                }

                foreach (var commonModifier in compound.CommonModifiers)
                {
                    rows.Add(new Row
                    {
                        ArticleUID = commonModifier.Product.Id.ToString(),
                        PositionUID = commonModifier.Id,
                        NeedValue = commonModifier.Amount,
                        Price = commonModifier.Price * scale
                    });
                }
            }
            return rows;
        }


        /// <summary>
        /// Like the product-item part of GetRows, but puts the amount in SaleValue and leaves
        /// NeedValue null; compound items are not included.
        /// </summary>
        public static List<Row> GetRowsReserve(IOrder order)
        {
            var rows = new List<Row>();

            foreach (var item in order.Items.OfType<IOrderProductItem>())
            {
                rows.Add(new Row
                {
                    ArticleUID = item.Product.Id.ToString(),
                    PositionUID = item.Id,
                    SaleValue = item.Amount,
                    Price = item.Price
                });

                foreach (var modifier in item.AssignedModifiers)
                {
                    rows.Add(new Row
                    {
                        ArticleUID = modifier.Product.Id.ToString(),
                        PositionUID = modifier.Id,
                        SaleValue = modifier.Amount,
                        Price = modifier.Price
                    });
                }
            }

            return rows;
        }

        /// <summary>
        /// Reserves points for a check, using the rows of an earlier GetPurchase response.
        /// </summary>
        internal static BaseResponse ReserveBonus(PurchaseResponse purchase_response, Guid orderId, decimal points, string client, out string error)
        {
            int index = 1;
            var response = POST(new
            {
                evotor_sum_id = Properties.Settings.Default.sale_place,
                points = points,
                check_evotor_uid = orderId,
                client = client,
                rows = purchase_response.data.Select(a => {
                    a.ItemIndex = index++;
                    a.SaleValue = a.NeedValue;
                    a.NeedValue = null;
                    return a; })
            }, @"/MASP/MSV2/Farm/Iiko/CashCheck/ReservePoint", out error);

            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<BaseResponse>(response);
        }

        /// <summary>
        /// Cancels the order's points reservation for the client. The reply is not read, so callers
        /// learn of a failure only through error.
        /// </summary>
        internal static void CancelReserve(Guid orderId, long oID, out string error)
        {
            var response = POST(new
            {
                evotor_sum_id = Properties.Settings.Default.sale_place,
                check_evotor_uid = orderId,
                client = oID
            }, @"/MASP/MSV2/Farm/Iiko/CashCheck/CancelPoint", out error);
        }

        /// <summary>
        /// Fetches client discount changes since revision for the configured sale place, through
        /// POSTLong.
        /// </summary>
        internal static ClientsList GetDiscounts(int revision, out string error)
        {
            var response = POSTLong(new
            {
                salePlaceUID = Properties.Settings.Default.sale_place,
                revision
            }, @"/MASP/MSV2/Farm/Iiko/Client/SyncDiscountForSalePlace", out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<ClientsList>(response);
        }
    }
}
