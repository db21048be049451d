using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.SqlServer.Server;

/// <summary>
/// Мултиязыковый строковый тип. В строке вида {%lang%}value хранится перечисление языковых представлений. SQL null представляется как null.
/// </summary>
[Serializable]
[SqlUserDefinedType(Format.UserDefined,IsByteOrdered = true,MaxByteSize = 8000)]
public class MLString:INullable,IBinarySerialize,IComparable                                       
{
/// <summary>
/// Открывающий тег языка
/// </summary>
    const string ot = "{%";
/// <summary>
/// Закрывающий тег языка
/// </summary>
    const string ct = "%}";

    /// <summary>
    /// Язык по умолчанию из системных таблиц
    /// </summary>
    public static string DefaultLanguage {
        [SqlMethod(DataAccess = DataAccessKind.Read)]
        get { return MLStorage.DefaultLanguage;}
    }
    /// <summary>
    /// Системные языки
    /// </summary>
    public static string[] SystemLanguages {
        [SqlMethod(DataAccess = DataAccessKind.Read)]
        get { return MLStorage.SystemLanguages; }
    }
    /// <summary>
    /// Режим одноязыковости
    /// </summary>
    public static bool OneLangMode {
        [SqlMethod(DataAccess = DataAccessKind.Read)]
        get { return MLStorage.OneLangMode; }
    }
    /// <summary>
    /// Сохраняет прядок следования языковых значений в алфавитном порядке языковых ключей
    /// </summary>
    void Reorder()
    {
        if (vData.Count > 0)
        {
            Dictionary<string, string> ordered = new Dictionary<string, string>();
            List<string> sorter = new List<string>();
            foreach (string key in vData.Keys)
            {
                sorter.Add(key);
            }
            sorter.Sort();
            foreach (string sorted in sorter)
            {
                ordered.Add(sorted, vData[sorted]);
            }
            vData = ordered;
        }
    }

    /// <summary>
    /// Признак SQL NULL
    /// </summary>
    private bool is_Null = true;
    /// <summary>
    /// Центральная сущность - набор языковых значений для одного и того же смыслового строкового представления
    /// </summary>
    private Dictionary<string,string> vData = new Dictionary<string,string>();
    /// <summary>
    /// Пустой конструктор необходим для совместимости с mssql
    /// </summary>
	public MLString() 
	{
	}
/// <summary>
/// Реализация признака IsNull интерфейса INullable
/// </summary>
    public bool IsNull {
        get { return is_Null; }
    }

    /// <summary>
    /// Статическое значение NULL
    /// </summary>
    public static MLString Null {
        get {
            // Each call returns a new instance, so callers can mutate it without affecting others.
            return new MLString { is_Null = true };
        }
    }
    
    /// <summary>
    /// Проверяет соответствие значения объекта заданному шаблону
    /// </summary>
    /// <param name="lang">Тег языка</param>
    /// <param name="template">Шаблон поиска</param>
    /// <returns>да/нет</returns>
    [SqlMethod(IsDeterministic = true,OnNullCall = false)]
    public bool Regexp(string lang, string template)
    {
        Regex r = new Regex(template);
        string value = GetLang(lang);
        return value != null && r.IsMatch(value);
    }
    
    /// <summary>
    /// Возвращает представление, найденное по заданному тегу, и null, если текущее представление не содержит такого тега.
    /// </summary>
    /// <param name="langKey">Интересующий язык</param>
    /// <returns>Значение или null</returns>
    [SqlMethod(IsDeterministic = true, OnNullCall = false, InvokeIfReceiverIsNull = false)] 
    public string GetLang(string langKey) {
        // A null or empty key returns null instead of throwing.
        if (String.IsNullOrEmpty(langKey)) return null;
        string result;
        vData.TryGetValue(langKey,out result);
        return result;
    }
    /// <summary>
    /// Возвращает значение объекта для набора языковых кодов. Используются все языки, пока не будет найдено значение. Если значения для запрошенных языков не найдены, возвращается значение для языка по умолчанию, определённого в таблице метаданных.
    /// </summary>
    /// <param name="langKeys">Список языков через запятую</param>
    /// <returns>Значение или значение языка по умолчанию.</returns>
    [SqlMethod(IsDeterministic = true, OnNullCall = false, InvokeIfReceiverIsNull = false,DataAccess = DataAccessKind.Read)]
    public string GetLangOrDefault(string langKeys) {
        return GetLangOrDefaultLang(langKeys, DefaultLanguage);
    }

    /// <summary>
    /// Версия для использования в консоли
    /// </summary>
    public string GetLangOrDefaultLang(string langKeys, string defaultLang)
    {
        if (string.IsNullOrEmpty(langKeys)) return GetLang(defaultLang);
        // Keys are used exactly as split, so spaces around commas become part of the key. The
        // first key found wins, and the default language is used only when none match.
        foreach (string str in langKeys.Split(','))
        {
            if (vData.ContainsKey(str)) return vData[str];
        }
        return GetLang(defaultLang);
    }

    /// <summary>
    /// Возвращает количество языковых значений
    /// </summary>
    public int Count
    {
        get
        {
            return vData.Count;
        }
    }
    /// <summary>
    /// Добавляет второй мультиязыковый объект в конец значения первого, языковые колонки выстраиваются через конкатенацию
    /// </summary>
    /// <param name="first">Первый объект</param>
    /// <param name="second">Второй объект</param>
    /// <returns>Конкатенированный объект</returns>
    public static MLString operator +(MLString first, MLString second)
    {
        MLString result = new MLString();
        // A language present on only one side contributes an empty string from the other side. If
        // both sides have no entries, the result stays null.
        foreach (string key in first.vData.Keys.Union(second.vData.Keys))
        {
            string left,right;first.vData.TryGetValue(key,out left);
            second.vData.TryGetValue(key,out right);
            result.vData[key] = (left ?? String.Empty) + (right ?? String.Empty);
            result.is_Null = false;
        }
        result.Reorder();
        return result;
    }
    /// <summary>
    /// Версия для консоли
    /// </summary>
    public static MLString Add(MLString first, MLString second)
    {
        return first+second;
    }
    /// <summary>
    /// Версия для консоли 2
    /// </summary>
    public static MLString Concatenate(MLString first, MLString second)
    {
        return first + second;
    }

    /// <summary>
    /// Рендерит объект в текст
    /// </summary>
    /// <returns>Строка, содержащая текений MLString</returns>
    [SqlMethod(IsDeterministic = true,InvokeIfReceiverIsNull = false)]
    public override string ToString()
    {
        // A null value renders as the literal text "NULL", not as an empty string.
        if (is_Null) return "NULL";
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, string> kvp in vData)
        {
            sb.Append(ot+kvp.Key+ct+kvp.Value);
        }
        return sb.ToString();
    }
    /// <summary>
    /// Устанавливает языковое значение локально, в рамках объекта CLR.
    /// </summary>
    /// <param name="langKey">Ключ языка</param>
    /// <param name="value">Значение - null удаляет запись с этим ключом.</param>
    private void SetValueString(string langKey, string value)
    {
        // An empty key is rejected; a null value removes the key instead of storing null, so
        // stored values are never null.
        if (String.IsNullOrEmpty(langKey)) throw new ArgumentNullException("langKey");
        if (value == null)
        {
            vData.Remove(langKey);
        }
        else
        {
            vData[langKey] = value;
            is_Null = false;
        }
    }
    /// <summary>
    /// Устанавливает языковое значение, которое будет рендериться в метод update таблицы
    /// </summary>
    /// <param name="langKey">Ключ языка</param>
    /// <param name="value">Значение</param>
    [SqlMethod(IsMutator = true, OnNullCall=false, DataAccess = DataAccessKind.Read)]
    public void SetLang(SqlString langKey,SqlChars value)
    {
        if (langKey.IsNull) {
            throw new ArgumentNullException("langKey");
        }
        if (value.IsNull)
        {
            // A null value clears all languages in single-language mode, but only the given key
            // otherwise. The null flag is left as it was.
            if (OneLangMode)
            {
                vData.Clear();
            }
            else vData.Remove(langKey.Value);
        }
        else
        {
            string sVal = new string(value.Value);
            // A value that is still null ignores langKey and takes the new text under every system
            // language.
            if (!is_Null)
            {
                // In single-language mode every existing key receives the same text, so all
                // languages stay identical.
                if (OneLangMode)
                {
                    if (vData.Count > 0)
                    {
                        foreach (string key in vData.Keys.ToArray())
                        {
                            SetValueString(key, sVal);
                        }
                    }
                    else
                    {
                        SetValueString(langKey.Value, sVal);
                    }
                }
                else
                {
                    SetValueString(langKey.Value, sVal);
                }
            }
            else
            {
                foreach (string lang in SystemLanguages)
                {
                    SetValueString(lang, sVal);
                }
            }
            Reorder();
        }
    }
    /// <summary>
    /// Устанавливает в первом параметре языковое значение по ключу языка на значение второго параметра.
    /// </summary>
    /// <param name="mls">Изменяемая строка</param>
    /// <param name="langKey">Ключ языка, язык</param>
    /// <param name="value">Языковое представление</param>
    /// <returns>Измененная строка</returns>
    [SqlMethod(IsMutator = false, OnNullCall=true, InvokeIfReceiverIsNull=true, DataAccess = DataAccessKind.Read)]
    public static MLString SetNewValue(MLString mls, SqlString langKey, SqlChars value)
    {
        // A null receiver is replaced by a fresh null value, so the first SetLang call fills every
        // system language.
        if (mls == null)
        {
            mls = new MLString();
        }
        mls.SetLang(langKey, value);
        return mls;
    }

    [SqlMethod(DataAccess = DataAccessKind.Read)]
    public static MLString Parse(SqlString str) {
        if (str.IsNull) {
            return Null;
        }
        string mlsvalue=str.Value;
        int length = mlsvalue.Length;                   // полная длина строки
        int lotLength = ot.Length;                          // длина открывающего тега языка
        int lctLength = ct.Length;                          // длина закрывающего тега языка
        string defaultValue=null;                           // значение по умолчанию для комбинации языков
        MLString result = new MLString();                   // результат преобразования
        int lotpos = mlsvalue.IndexOf(ot);                // индекс первого вхождения открывающего тега
        // Text without any opening tag is stored unchanged under every system language. An empty
        // string skips this branch and the loop below, so it parses to a value with no entries
        // that still reports IsNull.
        if (lotpos < 0 && mlsvalue.Length > 0)
        {
            for (int i = 0; i < SystemLanguages.Length; i++)
            {
                result.SetValueString(SystemLanguages[i],mlsvalue);
            }
        }
        else
        {
            while (lotpos >= 0)
            {                                               // пока открывающий тег найден
                // The key is always taken as exactly two characters after the opening tag, and the
                // value starts six characters after the tag position. For "{%ru%}abc{%en%}def",
                // the first pass reads key "ru" at 0, the value starts at 6, the next tag is found
                // at 9, so the value is "abc".
                string langkey = mlsvalue.Substring(lotpos + ot.Length, 2);
                                                                // выделяем ключ языка, предполагаем 2 символа
                int firstCharPos = lotpos + lctLength + lotLength + 2;
                                                                // позиция первого символа значения
                lotpos = mlsvalue.IndexOf(ot, lotpos + 1);
                // следующий открывающий тег
                string langvalue;
                // The final segment runs to the end of the string. The second test also sends a
                // segment whose value starts at or past the last two characters to the end,
                // instead of cutting it before the next tag.
                if (lotpos < 0 || firstCharPos + lctLength >= length)
                {                                         // если нет следующего открывающего тега
                    langvalue = mlsvalue.Substring(firstCharPos);
                                                            // выделяем значение до конца строки
                }
                else
                {
                    langvalue = mlsvalue.Substring(firstCharPos, lotpos - firstCharPos);
                                                            // значение лежит внутри - до следующего ключа
                }
                result.SetValueString(langkey, langvalue);
                // The default-language value wins as the fill-in value; until it is seen, the
                // first parsed value is used.
                if (langkey == MLString.DefaultLanguage)
                {
                    defaultValue = langvalue;
                }
                else
                {
                    if (defaultValue == null) defaultValue = langvalue;
                }
            }
        }
        // Every system language missing from the tagged text gets the fill-in value. If no segment
        // was parsed, the fill-in is null and SetValueString only removes, so nothing is added.
        for (int i = 0; i < SystemLanguages.Length; i++)
        {
            if (!result.vData.ContainsKey(SystemLanguages[i]))
            {
                result.SetValueString(SystemLanguages[i], defaultValue);
            }
        }
        // Keys are sorted so that equal sets of values render, serialize and compare the same way.
        result.Reorder();
        return result;
    }

    /// <summary>
    /// Сериализует объект
    /// </summary>
    /// <param name="writer">Писатель сериализации</param>
    public void Write(BinaryWriter writer) {
        if (writer == null) {
            throw new ArgumentNullException("writer");
        }
        // The size check counts one for the null flag plus the bytes written for every key and
        // value (UTF-8 after a 7-bit encoded length), and rejects totals of 8000 or more, in line
        // with MaxByteSize on the type.
        int length =1;
        foreach (var pair in vData) {
            foreach (string text in new[] { pair.Key, pair.Value }) {
                int bytes = Encoding.UTF8.GetByteCount(text);
                length += bytes + (bytes < 0x80 ? 1 : bytes < 0x4000 ? 2 : 3);
            }
        }
        if (length >= 8000) {
            throw new IndexOutOfRangeException("MLString summary length " + length);
        }
        byte isNull = this.IsNull ? (byte)1 : (byte)0;
        writer.Write(isNull);
        if (isNull == 1) {
            return;
        }
        foreach (var pair in vData) {
            writer.Write(pair.Key);
            writer.Write(pair.Value);
        }
    }

    /// <summary>
    /// Десериализует объект
    /// </summary>
    /// <param name="reader">Ридер десериализации</param>
    public void Read(BinaryReader reader) {
        if (reader == null) {
            throw new ArgumentNullException("reader");
        }
        byte isNull = reader.ReadByte();
        this.is_Null = isNull == 1;
        if (this.is_Null) {
            return;
        }
        // Key/value pairs are read until the stream ends, so Write must emit nothing after the
        // last pair. SetValueString clears the null flag once the first pair arrives.
        while (reader.BaseStream.Position < reader.BaseStream.Length) {
            string key = reader.ReadString();
            string value = reader.ReadString();
            SetValueString(key, value);
        }
    }

    /// <summary>
    /// Сравнивает объекты
    /// </summary>
    /// <param name="obj">Второй объект</param>
    /// <returns>Результат сравнения</returns>
    public int CompareTo(object obj) {
        if (obj is MLString) {
            // Ordering and equality rest on the rendered text, so the same languages and values
            // always compare equal thanks to Reorder; a null value renders as "NULL" and is
            // compared as that text.
            return ToString().CompareTo((obj as MLString).ToString());
        }
        throw new ArgumentException("obj");
    }

}
/// <summary>
/// Класс хранения и кеширования установок, читаемых из таблицы метаданных
/// </summary>
public static class MLStorage
{
    [SqlMethod(DataAccess = DataAccessKind.Read)]
    private static string GetDefaultLang()
    {
        using (SqlConnection sc = new SqlConnection(MLStorage.ConnectionString))
        {
            SqlCommand c = sc.CreateCommand();
            c.CommandText = "select value from MetaModel where Name = 'DefaultLanguage'";
            sc.Open();
            string result = c.ExecuteScalar() as string;
            // A missing DefaultLanguage row or a NULL value falls back to "ru".
            return result ?? "ru";
        }
    }
    [SqlMethod(DataAccess = DataAccessKind.Read)]
    private static string[] GetLanguages()
    {
        using (SqlConnection sc = new SqlConnection(MLStorage.ConnectionString))
        {
            SqlCommand c = sc.CreateCommand();
            c.CommandText = "select value from MetaModel where Name = 'SystemLanguages'";
            sc.Open();
            // The list is split on commas with no trimming; a missing row or a NULL value gives
            // the single language "ru".
            string[] result = (c.ExecuteScalar() as string)?.Split(',');
            return result ?? (new string[] { "ru" });
        }
    }
    [SqlMethod(DataAccess = DataAccessKind.Read)]
    private static bool GetOneLangMode()
    {
        using (SqlConnection sc = new SqlConnection(MLStorage.ConnectionString))
        {
            SqlCommand c = sc.CreateCommand();
            c.CommandText = "select value from MetaModel where Name = 'OneLangMode'";
            sc.Open();
            bool result;
            // A missing row, a NULL value or text that Boolean.TryParse rejects means
            // single-language mode is off.
            if (!Boolean.TryParse(c.ExecuteScalar() as string, out result))
            {
                result = false;
            }
            return result;
        }
    }
    /// <summary>
    /// The context connection reuses the calling session inside SQL Server, which is why the
    /// getters carry DataAccessKind.Read.
    /// </summary>
    public static string ConnectionString = "context connection=true";
    /// <summary>
    /// These settings are read once, on first use, over the ConnectionString set by then, and cached.
    /// Later changes to MetaModel are not seen until the static state is reset.
    /// </summary>
    readonly static Lazy<string> defaultLanguage=new Lazy<string>(GetDefaultLang);
    readonly static Lazy<string[]> systemLanguages=new Lazy<string[]>(GetLanguages);
    readonly static Lazy<bool> oneLangMode=new Lazy<bool>(GetOneLangMode);
    public static string DefaultLanguage { get { return defaultLanguage.Value; } }
    public static string[] SystemLanguages { get { return systemLanguages.Value; } }
    public static bool OneLangMode { get { return oneLangMode.Value; } }
}
