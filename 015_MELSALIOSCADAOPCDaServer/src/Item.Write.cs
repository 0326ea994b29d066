using System;
using System.Collections.Generic;
using Torleren.Platform.PSI;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
    partial class Item
    {
        /// <summary>
        /// Writes the client's value to the tag: converted to the tag's native type when that is
        /// known (element by element for an array), with good quality and the current time unless
        /// the client gave them. An indexed item reads the tag first and writes the whole array
        /// back with its one element replaced. A value that can't be converted gives
        /// OPC_E_BADTYPE without a write; otherwise the tag's answer is mapped to an OPC error and
        /// the write is counted.
        /// </summary>
        private IEnumerator<ITask> IterativeWrite(IterativeTask<OpcError> parentTask, OpcItemVQT value)
        {
            if (value.Value == null)
            {
                parentTask.Prop1 = OpcError.E_INVALIDARG;
                yield break;
            }

            object newValue = value.Value;
            if (_itemIndex >= 0)
            {
                var readTask = _tagProxy.TagRead("");
                yield return readTask;
                var current = readTask.Prop1.Value;
                if (current == null || !current.IsArray)
                {
                    parentTask.Prop1 = _psiConvertor.GetOpcErrorFromQuality(readTask.Prop1.Quality) != OpcError.S_OK ? _psiConvertor.GetOpcErrorFromQuality(readTask.Prop1.Quality) : OpcError.OPC_E_BADTYPE;
                    yield break;
                }
                if (_itemIndex >= current.ArraySize)
                {
                    parentTask.Prop1 = OpcError.OPC_E_RANGE;
                    yield break;
                }
                var elements = current.GetAsArray();
                var array = Array.CreateInstance(elements[0].GetType(), elements.Length);
                Array.Copy(elements, array, elements.Length);
                try
                {
                    array.SetValue(Convert.ChangeType(newValue, current.TypeInformation, _culture), _itemIndex);
                }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
                {
                    parentTask.Prop1 = OpcError.OPC_E_BADTYPE;
                    yield break;
                }
                newValue = array;
            }
            else if (DataType != TypeCode.Empty)
            {
                try
                {
                    newValue = ConvertToType(newValue, DataType);
                }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
                {
                    parentTask.Prop1 = OpcError.OPC_E_BADTYPE;
                    yield break;
                }
            }

            TagValue tagValue;
            try
            {
                tagValue = _psiConvertor.CreatePsiValue(new OpcValue(newValue)
                {
                    Quality = value.Quality ?? Quality.GoodGeneral.Generic,
                    TimeStamp = value.TimeStamp ?? DateTime.Now.ToFileTimeUtc()
                });
            }
            catch (Exception e) when (e is InvalidCastException || e is ArgumentException)
            {
                parentTask.Prop1 = OpcError.OPC_E_BADTYPE;
                yield break;
            }

            var writeTask = _tagProxy.TagWrite("", tagValue);
            yield return writeTask;

            _serverDiagnostics.IncrementWriteCount(_opcServerHandle, _serverGroupHandle, _itemServerHandle);
            parentTask.Prop1 = writeTask.Exception != null ? OpcError.E_FAIL : _psiConvertor.GetOpcErrorFromOperationStatus(writeTask.Prop1);
        }

        /// <summary>
        /// A single value or each element of an array, converted to the type.
        /// </summary>
        private object ConvertToType(object value, TypeCode type)
        {
            var source = value as Array;
            if (source == null)
            {
                return Convert.ChangeType(value, type, _culture);
            }
            Array result = null;
            for (var i = 0; i < source.Length; i++)
            {
                var element = Convert.ChangeType(source.GetValue(i), type, _culture);
                if (result == null)
                {
                    result = Array.CreateInstance(element.GetType(), source.Length);
                }
                result.SetValue(element, i);
            }
            return result ?? value;
        }
    }
}
