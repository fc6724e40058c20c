/*
 * Registers Order to OrderDto with debugging on, then maps one Order into a new OrderDto and
 * another onto an existing one, printing both.
 */
using System.Diagnostics;
using Aldavo.Environment.Helpers.Reflector;

// Debugging messages go through System.Diagnostics.Debug; this listener shows them on the console.
Trace.Listeners.Add(new ConsoleTraceListener());

Reflector.Configure(c => c
    .EnableDebugging(true)
    .AddDefaultMapping<Order, OrderDto>());

// Status goes from an enum to an int, and the tests expect enums to be written as their number, so
// Shipped prints as 2; Total has no OrderDto counterpart and is dropped.
var dto = Reflector.Map(new Order { Id = 42, Customer = "Ada", Status = OrderStatus.Shipped, Total = 19.5m })
    .ToNew<OrderDto>();
Console.WriteLine($"ToNew: Id={dto.Id} Customer={dto.Customer} Status={dto.Status}");

var existing = new OrderDto { Id = 1, Customer = "Old", Note = "kept" };
// Note has no Order counterpart, so Over leaves it as kept.
Reflector.Map(new Order { Id = 7, Customer = "Grace", Status = OrderStatus.Paid }).Over(existing);
Console.WriteLine($"Over:  Id={existing.Id} Customer={existing.Customer} Status={existing.Status} Note={existing.Note}");

internal enum OrderStatus { New, Paid, Shipped }

internal class Order
{
    public int Id { get; set; }
    public string? Customer { get; set; }
    public OrderStatus Status { get; set; }
    public decimal Total { get; set; }
}

internal class OrderDto
{
    public int Id { get; set; }
    public string? Customer { get; set; }
    public int Status { get; set; }
    public string? Note { get; set; }
}
