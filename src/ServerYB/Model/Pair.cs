/*
 * Generic holder for two values of the same type T, in First and Second.
 */
namespace ServerYB.Model {
	public class Pair<T> {
		public T First	{ get; set; }
		public T Second	{ get; set; }
	}
}
