/*
 * Serializes NEST queries and sorts with a default ElasticClient serializer and compares the
 * compact JSON against hand-built strings, so field order, spacing and boosts must match exactly.
 * Each behaviour is checked on two parallel APIs: string extension methods and the static
 * SearchQueryHelper methods. They differ in two places: the extension text builders strip
 * Vietnamese accents while the helper keeps keywords as typed, and their sort builders name the
 * CreatedOnDate field differently.
 */
using System.Text.Json;
using Elasticsearch.Net;
using Nest;
using SERP.SearchService.Common.Extensions;
using SERP.SearchService.Common.Helper;
using SERP.SearchService.Entities;
using Xunit;

namespace SERP.SearchService.Common.Tests
{
    public class SearchQueryTests
    {
        /// <summary>
        /// Default weighted fields expected from the text builders. NEST camel-cases property
        /// names, so Title serializes as "title", boosted 10.
        /// </summary>
        private const string TextFields = "[\"title^10\",\"description^5\",\"content\",\"searchKeyword\"]";

        /// <summary>
        /// A client built with default settings is used only for its serializer; nothing is sent.
        /// Its output has no whitespace, which every expected literal below assumes.
        /// </summary>
        private static string Json(object value) =>
            new ElasticClient().RequestResponseSerializer.SerializeToString(value);

        /// <summary>
        /// Expected multi_match clause with keys in serializer order. For example, percent 80
        /// becomes "minimum_should_match":"80%" and the type is always bool_prefix.
        /// </summary>
        private static string MultiMatch(string fields, string query, int percent) =>
            "{\"multi_match\":{\"fields\":" + fields + ",\"minimum_should_match\":\"" + percent +
            "%\",\"query\":\"" + query + "\",\"type\":\"bool_prefix\"}}";

        [Fact]
        public void PrettifyJsonString_CompactsJson_AndThrowsOnText()
        {
            // Despite the method name, indented input must come back compact; ThrowsAny also
            // accepts subclasses of JsonException.
            const string indented = "{\n  \"a\": [1, 2],\n  \"b\": { \"c\": \"d\" }\n}";

            Assert.Equal("{\"a\":[1,2],\"b\":{\"c\":\"d\"}}", indented.PrettifyJsonString());
            Assert.Equal("{\"a\":[1,2],\"b\":{\"c\":\"d\"}}", SearchQueryHelper.PrettifyJsonString(indented));
            Assert.ThrowsAny<JsonException>(() => "not json".PrettifyJsonString());
            Assert.ThrowsAny<JsonException>(() => SearchQueryHelper.PrettifyJsonString("not json"));
        }

        [Fact]
        public void FullTextSearch_Extensions_StripsAccentsOverWeightedFields()
        {
            // "Đà Nẵng" is sent as "Da Nang" at 80%.
            Assert.Equal(MultiMatch(TextFields, "Da Nang", 80), Json("Đà Nẵng".BuildFullTextSearchQuery(80)));
            // Each keyword becomes one should clause, in input order.
            Assert.Equal("{\"bool\":{\"should\":[" + MultiMatch(TextFields, "Ha Noi", 75) + "," +
                         MultiMatch(TextFields, "Da Nang", 75) + "]}}",
                Json(new[] { "Hà Nội", "Đà Nẵng" }.BuildListTextSearchQuery(75)));
        }

        [Fact]
        public void FullTextSearch_Helper_KeepsKeywordsAsTyped()
        {
            // Same call through the helper: "Đà Nẵng" stays unchanged.
            Assert.Equal(MultiMatch(TextFields, "Đà Nẵng", 80), Json(SearchQueryHelper.BuildFullTextSearchQuery("Đà Nẵng", 80)));
            Assert.Equal("{\"bool\":{\"should\":[" + MultiMatch(TextFields, "Hà Nội", 75) + "," +
                         MultiMatch(TextFields, "Sài Gòn", 75) + "]}}",
                Json(SearchQueryHelper.BuildListTextSearchQuery(new[] { "Hà Nội", "Sài Gòn" }, 75)));
        }

        [Fact]
        public void FullTextSearch_UsesCallerFields()
        {
            // Caller fields serialize as ["code","ownerId^2"] and replace the default weighted
            // list.
            Fields fields = Infer.Field<SearchDocument>(x => x.Code).And<SearchDocument>(x => x.OwnerId, 2);

            // Accent stripping still applies with caller fields on the extension path.
            Assert.Equal("{\"bool\":{\"should\":[" + MultiMatch("[\"code\",\"ownerId^2\"]", "Ha Noi", 50) + "]}}",
                Json(new[] { "Hà Nội" }.BuildListTextSearchQuery(fields, 50)));
            Assert.Equal("{\"bool\":{\"should\":[" + MultiMatch("[\"code\",\"ownerId^2\"]", "Hà Nội", 50) + "]}}",
                Json(SearchQueryHelper.BuildListTextSearchQuery(new[] { "Hà Nội" }, fields, 50)));
        }

        [Fact]
        public void LabelsSearch_NestsOneMultiMatchPerLabel()
        {
            // Label fields are prefixed with the nested path labelsObjs. Keywords keep their
            // accents, and the nested query carries the name labels_query.
            const string labelFields = "[\"labelsObjs.objectName^10\",\"labelsObjs.objectCode^5\",\"labelsObjs.objectId\",\"labelsObjs.color\"]";

            Assert.Equal("{\"nested\":{\"path\":\"labelsObjs\",\"query\":{\"bool\":{\"should\":[" +
                         MultiMatch(labelFields, "Khẩn cấp", 50) + "," + MultiMatch(labelFields, "Đã duyệt", 50) +
                         "]}},\"_name\":\"labels_query\"}}",
                Json(SearchQueryHelper.BuildLabelsSearchQuery(new List<string> { "Khẩn cấp", "Đã duyệt" }, 50)));
        }

        [Fact]
        public void ListSearch_MakesOneTermQueryPerValue()
        {
            // Each value becomes one exact term query inside bool should.
            const string expected = "{\"bool\":{\"should\":[{\"term\":{\"ownerId\":{\"value\":\"u1\"}}},{\"term\":{\"ownerId\":{\"value\":\"u2\"}}}]}}";

            Assert.Equal(expected, Json(new[] { "u1", "u2" }.BuildListSearchQuery(x => x.OwnerId)));
            Assert.Equal(expected, Json(SearchQueryHelper.BuildListSearchQuery(new[] { "u1", "u2" }, x => x.OwnerId)));
        }

        [Fact]
        public void SimpleBaseSorts_KeepOrderAndSign_DropUnknownNames()
        {
            // Mixes a space after the comma, an explicit '+', an unknown name and an unsigned
            // name.
            const string expression = "-CreatedOnDate, +Code,Unknown,Id";

            // Extension sorts use additionProperties.CreatedOnDate without .keyword. Unknown is
            // dropped, and unsigned Id sorts ascending.
            Assert.Equal("[{\"additionProperties.CreatedOnDate\":{\"order\":\"desc\"}},{\"code.keyword\":{\"order\":\"asc\"}},{\"id.keyword\":{\"order\":\"asc\"}}]",
                Json(expression.BuildSimpleBaseSorts()));
            // The helper differs only by appending .keyword to the CreatedOnDate field.
            Assert.Equal("[{\"additionProperties.CreatedOnDate.keyword\":{\"order\":\"desc\"}},{\"code.keyword\":{\"order\":\"asc\"}},{\"id.keyword\":{\"order\":\"asc\"}}]",
                Json(SearchQueryHelper.BuildSimpleBaseSorts(expression)));
        }

        [Fact]
        public void SimpleBaseSorts_EmptyExpressionGivesNoSorts()
        {
            // Both an empty string and null yield an empty sort list rather than throwing.
            Assert.Empty("".BuildSimpleBaseSorts());
            Assert.Empty(SearchQueryHelper.BuildSimpleBaseSorts(null));
        }

        [Fact]
        public void SimpleBaseSorts_UseCallerMap()
        {
            // A map that returns null drops that name, so Code yields no sort here.
            Func<string, Field> map = name => name == "Title" ? Infer.Field<SearchDocument>(x => x.Title) : null;

            // "-Title" gives desc; "Title, Code" with a space still parses, and Title sorts asc.
            Assert.Equal("[{\"title\":{\"order\":\"desc\"}}]", Json("-Title,Code".BuildSimpleBaseSorts(map)));
            Assert.Equal("[{\"title\":{\"order\":\"asc\"}}]", Json(SearchQueryHelper.BuildSimpleBaseSorts("Title, Code", map)));
        }
    }
}
