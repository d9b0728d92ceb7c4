/// <summary>
/// Declares an empty public class with no fields, methods or behavior.
/// </summary>
public class Empty
{

}
