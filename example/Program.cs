// The host's part: creates the plug-in, plays one evening of order changes on the stand-in of the
// host's API, unloads the plug-in and changes the order once more, which must send nothing.
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Sylalin;

var plugin = new SylalinIntegrationPlugin();
var order = new Order { Status = OrderStatus.New };
order.Tables.Add(new Table { Number = 5 });
order.Guests.Add(new Guest());
order.Guests.Add(new Guest());
PluginContext.Operations.ChangeOrder(order);

var dessert = new ProductCategory { Id = SylaLinIntegrationConfig.DessertCategories[0] };
order.Items.Add(new OrderProductItem { Product = new Product { Category = dessert } });
PluginContext.Operations.ChangeOrder(order);

order.Status = OrderStatus.Bill;
order.ResultSum = 45.50m;
PluginContext.Operations.ChangeOrder(order);

order.Tables[0] = new Table { Number = 7 };
PluginContext.Operations.ChangeOrder(order);

order.Status = OrderStatus.Closed;
PluginContext.Operations.ChangeOrder(order);

plugin.Dispose();
order.Status = OrderStatus.New;
PluginContext.Operations.ChangeOrder(order);
