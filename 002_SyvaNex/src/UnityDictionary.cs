/*
 * Turns the serialized parallel arrays UKeys and UValues into a lookup keyed by trimmed,
 * lowercased key, built in Awake or on the first Get. The typed getters return one field of the
 * matching value, or null when the key is missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class UnityDictionary : MonoBehaviour
{
    [HideInInspector, SerializeField]
    public string[] UKeys;
    [HideInInspector, SerializeField]
    public DicValue[] UValues;

    [Serializable]
    public class DicValue
    {
        [SerializeField]
        public int Type;
        [SerializeField]
        public UnityEngine.Object Obj;
        [SerializeField]
        public Transform Transf;
        [SerializeField]
        public string Str;
        [SerializeField]
        public Vector3 Vector;
    }

    public Dictionary<string, DicValue> UDic;

    protected virtual void Awake()
    {
        InitUDic();
    }

    protected virtual void InitUDic()
    {
        UDic = new Dictionary<string, DicValue>();
        for (int i = 0; i < UKeys.Length; i++)
        {
            // Blank keys are skipped; among keys equal after trimming and lowercasing the first
            // wins, so " Door" then "door" keeps the lower index. UValues needs at least UKeys'
            // length.
            if (!string.IsNullOrEmpty(UKeys[i]) && !UDic.ContainsKey(UKeys[i].Trim().ToLower()))
                UDic.Add(UKeys[i].Trim().ToLower(), UValues[i]);
        }
    }

    protected virtual void Start()
    {
    }

    protected virtual void Update()
    {
    }

    public virtual Transform GetTransf(string key) => Get(key)?.Transf;

    public virtual string GetStr(string key) => Get(key)?.Str;

    public virtual UnityEngine.Object GetObj(string key) => Get(key)?.Obj;

    public virtual DicValue Get(string key)
    {
        if (UDic == null) InitUDic();
        DicValue t = null;
        // The lookup key is lowercased but not trimmed, so " door" finds nothing.
        UDic.TryGetValue(key.ToLower(), out t);
        return t;
    }

    public virtual string GetScriptTips()
    {
        return "";
    }
}
