namespace SERP.SearchService.Entities
{
    /// <summary>
    ///     Bản ghi được đánh chỉ mục để tìm kiếm
    /// </summary>
    public class SearchDocument
    {
        public string Id { get; set; }

        public string Code { get; set; }

        public string ObjectType { get; set; }

        public string OwnerId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Content { get; set; }

        public string SearchKeyword { get; set; }

        public Dictionary<string, object> AdditionProperties { get; set; }

        public List<SearchDocumentLabel> LabelsObjs { get; set; }
    }

    /// <summary>
    ///     Nhãn gắn với bản ghi tìm kiếm
    /// </summary>
    public class SearchDocumentLabel
    {
        public string ObjectId { get; set; }

        public string ObjectCode { get; set; }

        public string ObjectName { get; set; }

        public string Color { get; set; }
    }
}
