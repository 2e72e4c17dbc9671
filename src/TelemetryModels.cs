using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Datos de la petición a sendar
/// </summary>
[Serializable]
public class RequestData
{
    /// <summary>
    /// Plain public fields so JsonUtility can serialize the request when the pending queue is
    /// persisted.
    /// </summary>
    public string Method;
    public string Endpoint;
    public string JsonData;
    public bool IsEpCandidate;
    public int RetryCount;

    // Callback para respuestas request
    [NonSerialized] // Evita que se intente serializar el Callback para ser guardado
    public Action<string> Callback;

    /// <summary>
    /// RetryCount is not set here and starts at zero.
    /// </summary>
    public RequestData(string method, string endpoint, string jsonData, Action<string> callback, bool isEpCandidate = false)
    {
        Method = method;
        Endpoint = endpoint;
        JsonData = jsonData;
        Callback = callback;
        IsEpCandidate = isEpCandidate;
    }
}

/// <summary>
/// Datos de transaccion de monedas
/// </summary>
[Serializable]
public class TransactionData
{
    /// <summary>
    /// Field names are the JSON keys sent to the backend; renaming one changes the payload.
    /// </summary>
    public string type;
    public string entity;
    public string action;
    public int value;
    public string currency_type;
    public string userId;
    /// <summary>
    /// Serialized under this exact name as its own key, separate from currency_type.
    /// </summary>
    public string urrency_type;
    public string scene;
    public string save_id;
    public string sourceId;
    public int balance;

    /// <summary>
    /// Each telemetry model stamps the running app version into sourceId at construction.
    /// </summary>
    public TransactionData()
    {
        sourceId = UnityEngine.Application.version;
    }
}

/// <summary>
/// Datos de transaccion de banco
/// </summary>
[Serializable]
public class BankData
{
    public string action;
    public int value;
    public string transaction_types;
    public string currency_type;
    public string scene;
    public string save_id;
    public string sourceId;
    public int balance;

    public BankData()
    {
        sourceId = UnityEngine.Application.version;
    }
}

/// <summary>
/// Datos de Articulos comprados
/// </summary>
[Serializable]
public class ArticleData
{
    public int value;
    public string id_game;
    public string name;
    public string save_id;
    public string sourceId;

    public ArticleData()
    {
        sourceId = UnityEngine.Application.version;
    }
}

/// <summary>
/// Datos del boton seleccc
/// </summary>
[Serializable]
public class ActionData
{
    public string type;
    public string action;
    public string scene;
    public string save_id;
    public string sourceId;

    public ActionData()
    {
        sourceId = UnityEngine.Application.version;
    }
}

/// <summary>
/// Datos del boton time
/// </summary>
[Serializable]
public class TimeData
{
    public string type;
    public string init;
    public string end;
    public float minutes;
    public string scene;
    public string save_id;
    public string sourceId;

    public TimeData()
    {
        sourceId = UnityEngine.Application.version;
    }
}

/// <summary>
/// Datos de una respuesta del cuestionario
/// </summary>
[Serializable]
public class QuestionnaireResponseData
{
    public string question;
    public string answer;
    public string sourceId;

    public QuestionnaireResponseData()
    {
        sourceId = UnityEngine.Application.version;
    }
}

/// <summary>
/// Datos del cuestionario
/// </summary>
[Serializable]
public class QuestionnaireData
{
    /// <summary>
    /// Null unless the caller assigns a list; JsonUtility then writes it as empty.
    /// </summary>
    public List<QuestionnaireResponseData> responses;
    public string save_id;
    public string sourceId;

    public QuestionnaireData()
    {
        sourceId = UnityEngine.Application.version;
    }
}
