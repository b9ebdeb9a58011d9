// Stand-in for the Pixelplacement library that ships with the game: the one list helper the plugin calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pixelplacement
{
	public static class CustomList
	{
		private static readonly Random random = new Random();

		// The items in a random order, as a new list.
		public static IEnumerable<T> Randomize<T>(IEnumerable<T> list)
		{
			return list.OrderBy(item => random.Next()).ToList();
		}
	}
}
