// Stand-in for the point-of-sale front's plug-in API: the plain order data that the host creates.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Orders {
  public enum OrderStatus {
    New,
    Bill,
    Closed,
    Deleted
  }

  public interface IOrder {
    Guid Id { get; }
    OrderStatus Status { get; }
    List<Table> Tables { get; }
    List<Guest> Guests { get; }
    List<IOrderProductItem> Items { get; }
    decimal ResultSum { get; }
  }

  public interface IOrderProductItem {
    Guid Id { get; }
    Product Product { get; }
  }

  public class Order: IOrder {
    public Guid Id { get; } = Guid.NewGuid();
    public OrderStatus Status { get; set; }
    public List<Table> Tables { get; } = new List<Table>();
    public List<Guest> Guests { get; } = new List<Guest>();
    public List<IOrderProductItem> Items { get; } = new List<IOrderProductItem>();
    public decimal ResultSum { get; set; }
  }

  public class Table {
    public Guid Id { get; } = Guid.NewGuid();
    public int Number { get; set; }
  }

  public class Guest {
  }

  public class OrderProductItem: IOrderProductItem {
    public Guid Id { get; } = Guid.NewGuid();
    public Product Product { get; set; }
  }

  public class Product {
    public ProductCategory Category { get; set; }
  }

  public class ProductCategory {
    public Guid Id { get; set; } = Guid.NewGuid();
  }
}
