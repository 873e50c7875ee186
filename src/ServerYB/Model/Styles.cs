/*
 * Holds one value of type T for each book style (hard cover, soft cover and e-book), and
 * BookPersonal uses it for prices.
 */
namespace ServerYB.Model {
	public class Styles<T> {
		public T hardCover	{ get; set; }
		public T softCover	{ get; set; }
		public T eBook		{ get; set; }
	}
}
