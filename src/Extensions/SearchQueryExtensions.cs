/*
 * Builds NEST query and sort objects for searching SearchDocument records, and also re-serializes
 * JSON strings. Free-text input becomes one accent-stripped bool_prefix multi_match per keyword,
 * weighted over title, description, content and search keywords, and the list forms join these
 * under a bool should. Exact-value filters become one term query per value on a single field. A
 * comma-separated sort expression is turned into field sorts through a fixed name-to-field map,
 * and any name outside that map is dropped.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Nest;
using SERP.Framework.Business;
using SERP.Framework.Common;
using SERP.SearchService.Entities;

namespace SERP.SearchService.Common.Extensions
{
    /// <summary>
    ///     Những class mở rộng cho quá trình viết câu truy vấn .Net client của Elasticsearch (NEST)
    /// </summary>
    public static class SearchQueryExtensions
    {
        /// <summary>
        ///     Format chuỗi Json
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string PrettifyJsonString(this string json)
        {
            using JsonDocument jsonDocument = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(jsonDocument, new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>
        /// Dựng query mapping giữa từ khóa và các trường được xác định trước
        /// </summary>
        /// <param name="keywords">Giá trị thuộc tính FullText của QBE</param>
        /// <param name="minimumShouldMatch">Tỉ lệ số dấu cách trong chuỗi FullText mà phần tử phải match, VD 80% </param>
        /// <returns></returns>
        public static QueryContainer BuildListTextSearchQuery(this IEnumerable<string> keywords,
            double minimumShouldMatch)
        {
            // The field set is rebuilt on every call; this overload and the single-keyword one
            // share the same weighted fields.
            Fields fields = BuildFieldTextSearchQuery();

            return keywords.BuildListTextSearchQuery(fields, minimumShouldMatch);
        }

        /// <summary>
        /// Dựng query mapping giữa từ khóa và các trường được xác định trước
        /// </summary>
        /// <param name="keyword">Giá trị thuộc tính FullText của QBE</param>
        /// <param name="minimumShouldMatch">Tỉ lệ số dấu cách trong chuỗi FullText mà phần tử phải match, VD 80% </param>
        /// <returns></returns>
        public static QueryContainer BuildFullTextSearchQuery(this string keyword, double minimumShouldMatch)
        {
            Fields fields = BuildFieldTextSearchQuery();

            return keyword.BuildFullTextSearchQuery(fields, minimumShouldMatch);
        }

        /// <summary>
        /// Dựng query tìm kiếm từ khóa theo tập trường dữ liệu đã quy định.
        /// Mỗi từ khóa được tiền xử lý xóa dấu tiếng Việt.
        /// </summary>
        /// <param name="keywords"></param>
        /// <param name="fields"></param>
        /// <param name="minimumShouldMatch"></param>
        /// <returns></returns>
        public static QueryContainer BuildListTextSearchQuery(this IEnumerable<string> keywords, Fields fields,
            double minimumShouldMatch)
        {
            // With only should clauses and no must or filter, Elasticsearch requires at least one
            // clause to match, so a document is a hit if any one keyword matches.
            List<QueryContainer> searchQueryContainers = new List<QueryContainer>();

            foreach (string keyword in keywords)
            {
                // Each keyword gets its own minimum-match threshold, counted against that
                // keyword's terms only.
                searchQueryContainers.Add(keyword.BuildFullTextSearchQuery(fields, minimumShouldMatch));
            }

            return new BoolQuery
            {
                Should = searchQueryContainers
            };
        }

        /// <summary>
        /// Dựng query tìm kiếm từ khóa theo tập trường dữ liệu đã quy định.
        /// Mỗi từ khóa được tiền xử lý xóa dấu tiếng Việt.
        /// </summary>
        /// <param name="keyword"></param>
        /// <param name="fields"></param>
        /// <param name="minimumShouldMatch">Tỉ lệ số dấu cách trong chuỗi FullText mà phần tử phải match, VD 80% </param>
        /// <returns></returns>
        public static QueryContainer BuildFullTextSearchQuery(this string keyword, Fields fields,
            double minimumShouldMatch)
        {
            // bool_prefix treats every term as an exact term except the last, which is matched as
            // a prefix, so partially typed input still finds results.
            return new MultiMatchQuery
            {
                Type = TextQueryType.BoolPrefix,
                Fields = fields,
                Query = keyword.RemoveVietnameseSign(),
                MinimumShouldMatch = MinimumShouldMatch.Percentage(minimumShouldMatch)
            };
        }

        /// <summary>
        ///  Dựng query mapping cho các trường thuộc tính là kiểu giá trị xác định
        /// </summary>
        /// <param name="values">Danh sách các giá trị của 1 trường thuộc tính</param>
        /// <param name="fieldFunc">
        ///  Hàm đã được biên dịch từ Expression. Trả về Field Name của Field Property dựa theo Model của Object đã biết.
        ///  VD: x => x.Owner
        /// </param>
        /// <returns></returns>
        public static QueryContainer BuildListSearchQuery<T>(this IEnumerable<T> values,
            Expression<Func<SearchDocument, object>> fieldFunc)
        {
            List<QueryContainer> searchQueryContainers = new List<QueryContainer>();

            foreach (T value in values)
            {
                // A term query is not analyzed, so each value must equal the stored value exactly,
                // case included.
                searchQueryContainers.Add(new TermQuery
                {
                    Field = Infer.Field(fieldFunc),
                    Value = value
                });
            }

            // Should-only, so a document matches when its field equals any one of the values, like
            // an IN list.
            return new BoolQuery
            {
                Should = searchQueryContainers
            };
        }

        /// <summary>
        ///  Sắp xếp kết quả truy vấn cơ bản dựa trên biểu thức cho trước từ Json (thuộc tính SortJsonExpression của Final QBE)
        /// </summary>
        /// <returns></returns>
        public static List<ISort> BuildSimpleBaseSorts(this string sortExpression)
        {
            // Uses the built-in name map, so only the names listed in BuildFieldBySortFieldName
            // produce sorts.
            return sortExpression.BuildSimpleBaseSorts(sortFieldName => sortFieldName.BuildFieldBySortFieldName());
        }

        /// <summary>
        ///  Sắp xếp kết quả truy vấn cơ bản dựa trên biểu thức cho trước từ Json (thuộc tính SortJsonExpression của Final QBE)
        /// </summary>
        /// <param name="sortExpression">Biểu thức sắp xếp</param>
        /// <param name="fieldFunc">
        ///  Hàm đã được biên dịch từ Expression. Trả về Field Name của Field Property dựa theo Model của Object đã biết.
        ///  VD: x => x.Owner
        /// </param>
        /// <returns></returns>
        public static List<ISort> BuildSimpleBaseSorts(this string sortExpression, Func<string, Field> fieldFunc)
        {
            List<ISort> sorts = new List<ISort>();

            // A null or empty expression yields an empty list, leaving the query unsorted.
            if (string.IsNullOrEmpty(sortExpression)) return sorts;

            sortExpression = QueryUtils.FormatSortInput(sortExpression);

            // The order of names is kept, so the first name is the primary sort and later names
            // break ties.
            ICollection<string> sortFieldNames = sortExpression.Split(",");

            foreach (string sortFieldName in sortFieldNames)
            {
                // Only a leading '-' gives descending order; a leading '+' or no sign gives
                // ascending. For "-CreatedOnDate,+Code", CreatedOnDate sorts descending and Code
                // sorts ascending.
                SortOrder sortOrder = sortFieldName.FirstOrDefault() == '-' ? SortOrder.Descending : SortOrder.Ascending;

                // Every '+' and '-' is removed, not only the leading sign, so a name containing a
                // hyphen will not be found in the map.
                string sortFieldNameOnly = sortFieldName.Replace("+", string.Empty).Replace("-", string.Empty);

                Field sortField = fieldFunc(sortFieldNameOnly);

                // Names the map does not know return null and are skipped silently rather than
                // raising an error.
                if (sortField != null)
                {
                    sorts.Add(new FieldSort
                    {
                        Field = sortField,
                        Order = sortOrder
                    });
                }
            }

            return sorts;
        }

        /// <summary>
        ///  Dựng biểu thức field thuộc tính FullText trong Search Document (Những trường được dùng để truy vấn FullText)
        /// </summary>
        /// <returns></returns>
        private static Fields BuildFieldTextSearchQuery()
        {
            // Title matches are boosted 10 times and Description matches 5 times; Content and
            // SearchKeyword keep the default weight, so title hits rank highest.
            return Infer.Field<SearchDocument>(x => x.Title, 10)
                .And<SearchDocument>(x => x.Description, 5)
                .And<SearchDocument>(x => x.Content)
                .And<SearchDocument>(x => x.SearchKeyword);
        }

        /// <summary>
        /// Dựng Field (tên thuộc tính) cho việc sắp xếp biểu thức sắp xếp truy vấn dựa trên tên thuộc tính của Search Document
        /// </summary>
        /// <param name="sortFieldName">Tên thuộc tính theo Json sắp xếp đến từ Client</param>
        /// <returns></returns>
        private static Field BuildFieldBySortFieldName(this string sortFieldName)
        {
            Field sortField;

            // The match is case-sensitive and exact, so "code" or "Code " falls through to the
            // default case.
            switch (sortFieldName)
            {
                case "Code":
                    // The keyword sub-field is used because Elasticsearch cannot sort on an
                    // analyzed text field without fielddata; the same applies to ObjectType,
                    // OwnerId and Id below.
                    sortField = Infer.Field<SearchDocument>(x => x.Code.Suffix("keyword"));
                    break;
                case "ObjectType":
                    sortField = Infer.Field<SearchDocument>(x => x.ObjectType.Suffix("keyword"));
                    break;
                case "OwnerId":
                    sortField = Infer.Field<SearchDocument>(x => x.OwnerId.Suffix("keyword"));
                    break;
                case "Id":
                    sortField = Infer.Field<SearchDocument>(x => x.Id.Suffix("keyword"));
                    break;
                case "CreatedOnDate":
                    // These dates and flags are read from a sub-path under AdditionProperties, so
                    // sorting only works if that object holds a sortable property with this exact
                    // name.
                    sortField = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("CreatedOnDate"));
                    break;
                case "LastModifiedOnDate":
                    sortField = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("LastModifiedOnDate"));
                    break;
                case "IsPublish":
                    sortField = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("IsPublish"));
                    break;
                case "PublishStartDate":
                    sortField = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("PublishStartDate"));
                    break;
                case "PublishEndDate":
                    sortField = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("PublishEndDate"));
                    break;
                case "IsActive":
                    sortField = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix("IsActive"));
                    break;
                default:
                    // A null result tells BuildSimpleBaseSorts to leave this name out of the sort
                    // list.
                    sortField = null;
                    break;
            }

            return sortField;
        }
    }
}
