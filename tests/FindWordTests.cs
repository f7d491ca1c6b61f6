/*
 * Checks the word finder against the dictionary and noise list that the constructor copies in.
 * Free-text search tags the dictionary forms of the searched word, and exact search tags only the
 * literal phrase. GetDescription returns the text with its whitespace collapsed and markup
 * removed, cut down to a size when one is given.
 */
using System;
using System.IO;
using QA_FindWordNET;
using Xunit;

namespace Tests
{
	public class FindWordTests
	{
		// FindWordAPI names its dictionary and noise list by Windows paths, which under Mono are
		// files of exactly those names in the working directory.
		public FindWordTests()
		{
			// Overwriting lets each test's new instance copy the files again without failing on
			// the existing ones.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "noise.rus"), FindWordAPI.NoisePath, true);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "insv_ru.lex"), FindWordAPI.DictionaryPath, true);
		}

		private static string Describe(string sText, string sSearch, bool bExact, bool bFilter, int nSize = 0)
		{
			return new FindWordCOM().GetDescription(sText, sSearch, "<b>", "</b>", nSize, bExact, bFilter);
		}

		[Fact]
		public void FreeTextTagsTheFormsOfTheLexemeInOrder()
		{
			// котика is left untagged though it begins with the search word, so matching goes by
			// dictionary forms, not by prefix.
			Assert.Equal("<b>Кот</b> видел котика, а <b>коту</b> дали молока; <b>кота</b>!",
				Describe("Кот видел котика, а коту дали   молока; <i>кота</i>!", "кот", false, true));
		}

		[Fact]
		public void WordThatNoLexemeHoldsIsFoundAsItIs()
		{
			Assert.Equal("Рыжий <b>пёс</b> и пёсик", Describe("Рыжий пёс и пёсик", "пёс", false, true));
			Assert.Equal("<b>Cat</b> и cats", Describe("Cat и cats", "cat", false, true));
		}

		[Fact]
		public void ExactMatchFindsOnlyTheLiteralPhrase()
		{
			Assert.Equal("<b>кот дал</b> кота, <b>Кот дал</b>", Describe("кот дал кота, Кот дал", "кот дал", true, true));
			Assert.Equal("<b>кот</b> и кота", Describe("кот и кота", "кот", true, true));
		}

		[Fact]
		public void NoiseWordsAreLeftOutOfFreeText()
		{
			Assert.Equal("<b>кот</b> и <b>молоко</b>", Describe("кот и молоко", "кот и молоко", false, true));
			Assert.Equal("<b>кот</b> <b>и</b> <b>молоко</b>", Describe("кот и молоко", "кот и молоко", false, false));
		}

		[Fact]
		public void DescriptionSizeCutsAroundTheDensestMatchAtWordBreaks()
		{
			// With size 3 only three words are kept: the window around the second кот, with one
			// word on each side.
			Assert.Equal("семь <b>кот</b> восемь", Describe("кот один два три четыре пять шесть семь кот восемь кот", "кот", true, true, 3));
		}

		[Fact]
		public void FindWordGivesMatchesPositionsAndWordsInAnInterval()
		{
			FindWord aFind = new FindWord();
			Assert.Equal(3, aFind.FindWords("кот спал, кота звали, а коту дали молока", "кот"));
			int[] aPositions = null;
			// Positions are character offsets in the text: кот at 0, кота at 10 and коту at 24.
			Assert.Equal(new[] { 0, 10, 24 }, aFind.GetPositions(ref aPositions));
			Assert.Equal(10, aFind.GetSaturation());
			int nSize = 0, nSaturation = 0;
			Assert.Equal(new[] { "кот", "кота", "коту" }, aFind.GetFromInterval(0, ref nSize, ref nSaturation));
			Assert.Equal(3, nSize);
			Assert.Equal(10, nSaturation);
			// A text with no match comes back unchanged, and the call clears the positions left by
			// the earlier search.
			Assert.Equal("пёс", aFind.GetDescription("пёс", "кот", "<b>", "</b>", 0));
			Assert.Empty(aFind.GetPositions(ref aPositions));
		}

		[Fact]
		public void ColonAndAtBreakWordsAndPunctuationAroundTheSearchIsDropped()
		{
			Assert.Equal("<b>Кот</b>: рыжий @<b>кот</b>@", Describe("Кот: рыжий @кот@", "кот", true, true));
			Assert.Equal("<b>кота</b> и <b>коту</b>", Describe("кота и коту", "кот,", false, true));
			// Codes from 192 up, an emoji's surrogates too, are word characters.
			Assert.Equal("кот😀 и <b>кот</b>", Describe("кот😀 и кот", "кот", true, true));
		}
	}
}
