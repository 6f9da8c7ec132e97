/*
 * Untyped list of lookup values; the KnownType entries let the serializer handle int, bool, float,
 * string and DateTime arrays when they are stored as objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [CollectionDataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    [KnownType(typeof(int[]))]
    [KnownType(typeof(bool[]))]
    [KnownType(typeof(float[]))]
    [KnownType(typeof(String[]))]
    [KnownType(typeof(DateTime[]))]
    public class LookupFieldValues : List<Object>
    {
    }
}
