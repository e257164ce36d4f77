namespace PriteNix.src.classes;

/// <summary>Тело запроса к серверу лицензий: одно значение в поле data.</summary>
public class bx<T>
{
    public T data { get; }

    public bx(T data)
    {
        this.data = data;
    }
}
