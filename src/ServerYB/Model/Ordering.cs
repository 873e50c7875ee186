/*
 * Holds a book's ordering settings: whether ordering is on, its type, and whether any orders or
 * pre-orders exist.
 */
namespace ServerYB.Model {
	public class Ordering {
		public bool			enabled			{ get; set; }
		public OrderType	type			{ get; set; }
		public bool			hasOrders		{ get; set; }
		public bool			hasPreOrders	{ get; set; }
	}
}
