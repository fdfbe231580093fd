namespace ValviNex.Models
{
    /// <summary>
    /// The self-checkout answers: a result and, in the two-value form, the data that goes with it.
    /// </summary>
    public class OkResultDto<T1>
    {
        public T1 Result { get; set; }

        public OkResultDto(T1 result)
        {
            Result = result;
        }
    }

    public class OkResultDto<T1, T2> : OkResultDto<T1>
    {
        public T2 Data { get; set; }

        public OkResultDto(T1 result, T2 data) : base(result)
        {
            Data = data;
        }
    }
}
