/*
 * Three result orderings; Relevance is zero, so it is the default value.
 */
namespace LANDAVEL
{
	public enum eYoutubeOrder{
		Relevance, Published, ViewCount
	}
}
