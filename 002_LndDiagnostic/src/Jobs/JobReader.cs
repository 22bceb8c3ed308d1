/*
 * Turns saved job and status files into plain diagnostic objects by deserializing them and then
 * reading the resulting object graphs by member name through reflection. ReadJob checks the XML
 * root element to pick a format. A serializedTasklist root carries a base64 payload, which is
 * streamed through Base64ReadStream into a serializer built by reflection from runtime-loaded
 * assemblies. Any other root goes to a non-public XML tasklist parser. ReadStatus
 * binary-deserializes a dictionary keyed by Guid. Both then map values through the TryRead
 * helpers, which all rely on TryReadObject, so an absent member usually becomes null or an empty
 * list rather than an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Permissions;
using System.Xml;
using System.Xml.Linq;

namespace LndDiagnostic.Jobs
{
	/// <summary>
	/// Derives from MarshalByRefObject so that instances can be used by reference across an
	/// AppDomain or remoting boundary; RegisterSponsor exists to keep such a remote instance's
	/// lease alive.
	/// </summary>
	public class JobReader : MarshalByRefObject
	{
		/// <summary>
		/// A forward-only, read-only Stream over the base64 text content of the XmlReader's current
		/// node. Length, Position and Seek throw, so whatever consumes it must read sequentially.
		/// </summary>
		public class Base64ReadStream : Stream
		{
			private readonly XmlReader reader;

			public Base64ReadStream(XmlReader reader)
			{
				this.reader = reader;
			}

			public override bool CanRead
			{
				get { return true; }
			}

			public override bool CanSeek
			{
				get { return false; }
			}

			public override bool CanWrite
			{
				get { return false; }
			}

			public override void Flush()
			{
			}

			public override long Length
			{
				get { throw new NotImplementedException(); }
			}

			public override long Position
			{
				get { throw new NotImplementedException(); }
				set { throw new NotImplementedException(); }
			}

			/// <summary>
			/// ReadContentAsBase64 decodes into the buffer and returns 0 once the content is used
			/// up, which the consumer sees as end of stream. The reader must already sit on the
			/// text content; ReadJob calls reader.Read() before wrapping it.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count)
			{
				return reader.ReadContentAsBase64(buffer, offset, count);
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotImplementedException();
			}

			public override void SetLength(long value)
			{
				throw new NotImplementedException();
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// The file's root object must be an IDictionary whose keys are Guids, or the cast here or
		/// the key cast below throws. Each entry's value is read by member name, so fields missing
		/// from a value come out as null in its Status.
		/// </summary>
		public Dictionary<Guid, Status> ReadStatus(string path)
		{
			IDictionary dictionary;
			var ret = new Dictionary<Guid, Status>();
			// The stream is closed as soon as Deserialize returns; the dictionary is fully in
			// memory and is walked afterwards.
			using (var stream = OpenRead(path))
				dictionary = (IDictionary)new BinaryFormatter().Deserialize(stream);

			// The non-generic enumerator is used because the value type is known only at run time.
			// Each value is handled as a plain object.
			var e = dictionary.GetEnumerator();
			while (e.MoveNext())
			{
				var value = e.Value;
				// recoveryInformation is looked up separately for each of its four fields. If it
				// is absent, Item2 is null, the nested lookup returns (object, null), and each of
				// those fields becomes null.
				ret[(Guid)e.Key] = new Status()
				{
					Line = TryGuid(TryRead<string>(value, "line")),
					InjectionNumber = TryReadValue<int>(value, "injectionNumber"),
					Paused = TryReadValue<bool>(value, "paused"),
					StartTime = TryReadValue<DateTime>(value, "startTime"),
					Triggered = TryReadValue<bool>(value, "triggered"),
					TriggeredTime = TryReadValue<DateTime>(value, "triggeredTime"),
					RuntimeOfIncompleteInjections = TryReadValue<double>(value, "runtimeOfIncompleteInjections"),
					CannotRecover = TryReadValue<bool>(TryReadObject(value, "recoveryInformation").Item2, "CannotRecover"),
					LastRunningSampleId = TryReadValue<Guid>(TryReadObject(value, "recoveryInformation").Item2, "LastRunningSampleId"),
					LastRunningInjectionId = TryReadValue<Guid>(TryReadObject(value, "recoveryInformation").Item2, "LastRunningInjectionId"),
					LastSequencerState = TryReadEnum(TryReadObject(value, "recoveryInformation").Item2, "LastSequencerState"),
					ScheduledPauses = TryReadEnumArray(value, "scheduledPauses"),
					SampleSetContentWriteRequired = TryReadValue<bool>(value, "sampleSetContentWriteRequired"),
					SubmitterInformation = TryXml(TryRead<string>(value, "submitterInformation")),
				};
			}
			return ret;
		}

		/// <summary>
		/// Uses the member's declared type, not the value's runtime type. A nullable enum member
		/// therefore has IsEnum false and yields null. GetEnumName returns null for a value with no
		/// named constant, such as a combination of flags.
		/// </summary>
		private static string TryReadEnum(object value, string memberName)
		{
			var t = TryReadObject(value, memberName);
			if (t.Item1.IsEnum)
				return t.Item1.GetEnumName(t.Item2);
			return null;
		}

		/// <summary>
		/// Null or empty text gives null. Any other text must be a well-formed single XML element,
		/// or XElement.Parse throws an XmlException.
		/// </summary>
		private static XmlData TryXml(string p)
		{
			if (string.IsNullOrEmpty(p))
				return null;
			return new XmlData(XElement.Parse(p));
		}

		/// <summary>
		/// The Assert grants read and path-discovery permission for this one path for the rest of
		/// this frame, so the open succeeds even when callers higher on the stack lack file
		/// permission.
		/// </summary>
		private static Stream OpenRead(string path)
		{
			new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery, path).Assert();
			return File.OpenRead(path);
		}

		/// <summary>
		/// Null or empty gives null, but non-empty text that is not a Guid makes Guid.Parse throw.
		/// Guid-typed members pass through here too, because TryRead&lt;string&gt; falls back to
		/// ToString, and a Guid's default string form parses back to the same value.
		/// </summary>
		private static Guid? TryGuid(string str)
		{
			if (string.IsNullOrEmpty(str))
				return null;
			return Guid.Parse(str);
		}

		/// <summary>
		/// Only single-dimension arrays whose element type is an enum are accepted; a List of enums
		/// or a jagged array gives null. Elements with no named constant become null entries, so
		/// the result keeps the array's length.
		/// </summary>
		private static string[] TryReadEnumArray(object value, string memberName)
		{
			var t = TryReadObject(value, memberName);
			if (t.Item2 == null || !t.Item1.IsArray || t.Item1.GetArrayRank() != 1)
				return null;
			var elt = t.Item1.GetElementType();
			if (!elt.IsEnum)
				return null;
			var array = (Array)t.Item2;
			var ret = new string[array.Length];
			for (int i = 0; i < array.Length; i++)
				ret[i] = elt.GetEnumName(array.GetValue(i));
			return ret;
		}

		/// <summary>
		/// Returns the member's declared type together with its value, and never a null Type: a
		/// null input, a missing name or an unsupported member all give (object, null). Only the
		/// first public instance member with the exact, case-sensitive name is considered. A
		/// property or field is read directly, and a method is invoked only if it is non-generic,
		/// takes no parameters and returns a value.
		/// </summary>
		private static Tuple<Type, object> TryReadObject(object value, string memberName)
		{
			if (value == null)
				return Tuple.Create<Type, object>(typeof(object), null);
			var type = value.GetType();
			var member = type.GetMembers(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(m => m.Name == memberName);
			if (member == null)
				return Tuple.Create<Type, object>(typeof(object), null);

			// Checked first, so a property wins over a field or method in the unlikely case the
			// first match is a property.
			var prop = member as PropertyInfo;
			if (prop != null)
				return Tuple.Create(prop.PropertyType, prop.GetValue(value, null));

			var field = member as FieldInfo;
			if (field != null)
				return Tuple.Create(field.FieldType, field.GetValue(value));

			var method = member as MethodInfo;
			if (method != null && !method.IsGenericMethodDefinition && method.GetParameters().Length == 0 && method.ReturnType != typeof(void))
				return Tuple.Create(method.ReturnType, method.Invoke(value, null));
			return Tuple.Create<Type, object>(typeof(object), null);
		}

		/// <summary>
		/// For a reference-type result, the value is returned as-is when the declared type is
		/// assignable to TReturn. TryRead&lt;object&gt; therefore returns any non-null value, and
		/// the mappers use it to step into nested objects.
		/// </summary>
		private static TReturn TryRead<TReturn>(object value, string memberName)
			where TReturn : class
		{
			var t = TryReadObject(value, memberName);
			if (t.Item1 == null || t.Item2 == null)
				return null;

			if (typeof(TReturn).IsAssignableFrom(t.Item1))
				return (TReturn)t.Item2;

			// For string requests, any other member type is converted by invoking object.ToString
			// through reflection, which dispatches to the value's override. For example, an int
			// member holding 5 yields "5", and an enum yields its name.
			if (typeof(string) == typeof(TReturn))
				return (TReturn)typeof(object).GetMethod("ToString", Type.EmptyTypes).Invoke(t.Item2, null);

			return null;
		}

		/// <summary>
		/// Matches only the exact declared type T or T? with no widening. Reading an int member as
		/// double, or an int member as long, returns null. A missing member reports typeof(object),
		/// which matches neither, so it also returns null.
		/// </summary>
		private static TReturn? TryReadValue<TReturn>(object value, string memberName)
			where TReturn : struct
		{
			var t = TryReadObject(value, memberName);
			if (t.Item1 == null)
				return null;

			// When the declared type is exactly T, the value is a boxed non-null T, so the
			// unboxing cast succeeds.
			if (typeof(TReturn) == t.Item1)
				return (TReturn)t.Item2;

			if (typeof(TReturn?) == t.Item1)
				return (TReturn?)t.Item2;

			return null;
		}

		public static Guid? Id { get; set; }

		public static string SampleSourceType { get; set; }

		public static string SampleSourceName { get; set; }

		public static Guid? SampleSourceId { get; set; }

		public static Dictionary<string, IEnumerable<ScalarProperty>> Properties { get; set; }

		/// <summary>
		/// Adds the sponsor to this object's lifetime lease, so a remote caller can keep the object
		/// alive for as long as it needs. The assert supplies the remoting-configuration permission
		/// that reaching the lease requires.
		/// </summary>
		public void RegisterSponsor(ISponsor sponsor)
		{
			new SecurityPermission(SecurityPermissionFlag.RemotingConfiguration).Assert();
			((ILease)this.GetLifetimeService()).Register(sponsor);
		}

		/// <summary>
		/// Reads the tasklist inside the using blocks and maps it only after the reader and file
		/// are closed, so the deserialized object must not depend on the stream afterwards.
		/// </summary>
		public Job ReadJob(string path)
		{
			object tasklist;
			using (var stream = OpenRead(path))
			using (var reader = XmlReader.Create(stream))
			{
				// Moves past the XML declaration, comments and whitespace to the root element; the
				// root's name alone decides which format branch runs.
				reader.MoveToContent();
				if (reader.Name == "serializedTasklist")
				{
					//binary
					reader.Read();
					// The reader has just stepped from the root element onto its text content,
					// which is the base64 payload this stream decodes.
					using (var rs = new Base64ReadStream(reader))
					{
						// These types are loaded by strong name at run time, so this project needs
						// no compile-time reference to them. Assembly.Load or a missing type makes
						// this branch throw.
						Type tasklistType = Assembly
							.Load("Talrelor.Acquisition.Interface, Culture=neutral, PublicKeyToken=a19f4630a032484b")
							.GetType("Talrelor.Acquisition.Interface.Tasklist");
						Assembly wIData = Assembly.Load("Talrelor.Lib.IData, Culture=neutral, PublicKeyToken=a19f4630a032484b");
						Type streamingType = wIData.GetType("Talrelor.Lib.IData.IAnalyticalData.ModelSerializerFactory");
						Type format = wIData.GetType("Talrelor.Lib.IData.IAnalyticalData.SerializeFormat");
						// Single throws unless exactly one public method matches: a generic
						// CreateModelSerializer with one type parameter and a single parameter of
						// the SerializeFormat enum type.
						MethodInfo createSerializerMethod =
							streamingType.GetMethods().Single(m => m.Name == "CreateModelSerializer" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1 &&
							 m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == format);
						// Closes the generic method over the tasklist type, so the serializer it
						// returns deserializes tasklists.
						MethodInfo boundCreateSerializerMethod = createSerializerMethod.MakeGenericMethod(tasklistType);

						// call CreateModelSerializer and get IModelSerializer
						object modelSerializerInstance = boundCreateSerializerMethod.Invoke(null, new object[] { Enum.Parse(format, "ProtBuf") });

						// call IModelSerializer.Deserialize and get a tasklist object
						MethodInfo deserializeMethod =
							wIData.GetType("Talrelor.Lib.IData.IAnalyticalData.IModelSerializer`1").MakeGenericType(tasklistType).GetMethod("Deserialize");
						// The decoded bytes are streamed straight into Deserialize without
						// buffering the whole payload first.
						tasklist = deserializeMethod.Invoke(modelSerializerInstance, new object[] { rs });
					}
				}
				else
				{
					// This code reads an old-style XML serialized tasklist file
					Assembly tasklistAssembly = Assembly.Load("Talrelor.Acquisition.Lib, Culture=neutral, PublicKeyToken=a19f4630a032484b");
					// Both the parser type and its method are found by name. ParseTasklist must be
					// static, non-public and take exactly one XmlReader parameter; otherwise
					// GetMethod returns null and the Invoke below throws.
					Type tasklistParserType = tasklistAssembly.GetType("Talrelor.Acquisition.TasklistParser");
					MethodInfo parseTasklist = tasklistParserType.GetMethod("ParseTasklist", BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(XmlReader) }, null);
					// The reader is passed on the root element and must be fully consumed before
					// the using block disposes it.
					tasklist = parseTasklist.Invoke(null, new object[] { reader });
				}
			}
			// List members missing from the tasklist give empty lists rather than null, because
			// TryReadList returns an empty sequence. For Methods, every entry's Id must parse as a
			// Guid, and a repeated Id makes ToDictionary throw.
			return new Job()
			{
				IcasCommandListId = TryGuid(TryRead<string>(tasklist, "IcasCommandListId")),
				AcquisitionSetId = TryGuid(TryRead<string>(tasklist, "AcquisitionSetId")),
				DataNodeId = TryGuid(TryRead<string>(tasklist, "DataNodeId")),
				UserName = TryRead<string>(tasklist, "UserName"),
				AcquisitionName = TryRead<string>(tasklist, "AcquisitionName"),
				EventRouterName = TryRead<string>(tasklist, "EventRouterName"),
				SubmitterInformation = TryXml(TryRead<string>(tasklist, "SubmitterInformation")),
				SendPublishSubscribeEvents = TryReadValue<bool>(tasklist, "SendPublishSubscribeEvents"),
				SendNotifications = TryReadValue<bool>(tasklist, "SendNotifications"),
				SequenceablesInTasklist = TryReadList(tasklist, "SequenceablesInTasklist").Select(row => TryReadValue<Guid>(row, "Id")).ToList(),
				Methods = TryReadList(tasklist, "Methods").ToDictionary(m => Guid.Parse(TryRead<string>(m, "Id")), m => TryUnwrapMethod(TryReadObject(m, "Method"))),
				OperationsTasks = TryReadList(tasklist, "OperationsTasks").Select(TryReadTask).ToList(),
				StartTasks = TryReadList(tasklist, "StartTasks").Select(TryReadTask).ToList(),
				EndTasks = TryReadList(tasklist, "EndTasks").Select(TryReadTask).ToList(),
				SolventsUsage = TryReadList(tasklist, "SolventsUsage").Select(u => new SolventUsage()
				{
					ContainerName = TryRead<string>(u, "ContainerName"),
					Volume = TryReadValue<double>(u, "Volume"),
					VolumeUnit = TryRead<string>(u, "VolumeUnit"),
				}).ToList(),
				AnalysisMethodTransfer = TryReadAnalysisMethod(TryRead<object>(tasklist, "AnalysisMethodTransfer")),
				SampleList = TryReadSampleList(TryRead<object>(tasklist, "SampleList")),
				SampleSetCommon = TryReadCommon(TryRead<object>(tasklist, "SampleSetCommon")),
				SourceTaskSampleSetId = TryGuid(TryRead<string>(tasklist, "SourceTaskSampleSetId")),
			};
		}

		/// <summary>
		/// Maps one task and recurses into LoadAheadTask, so the nesting ends at the first task
		/// whose LoadAheadTask is null. Delay and runtime members are numbers of minutes turned
		/// into TimeSpans by TryTimeSpan.
		/// </summary>
		private static AcquisitionTask TryReadTask(object arg)
		{
			if (arg == null)
				return null;
			return new AcquisitionTask()
			{
				Id = TryReadValue<Guid>(arg, "Id"),
				TaskType = TryReadEnum(arg, "TaskType"),
				Name = TryRead<string>(arg, "Name"),
				SampleMetaData = TryXml(TryRead<string>(arg, "SampleMetaData")),
				SampleCommon = TryReadCommon(TryRead<object>(arg, "Common")),
				SampleId = TryReadValue<Guid>(arg, "SampleId"),
				Sequences = TryReadList(arg, "Sequences").Select(TryReadSequence).ToList(),
				Time = TryReadValue<int>(arg, "Time"),
				InjectionDataId = TryReadValue<Guid>(arg, "InjectionDataId"),
				SequenceableGroups = TryReadList(arg, "SequenceableGroups").Select(TryReadGroup).ToList(),
				SequenceableMethods = TryReadList(arg, "SequenceableMethods").Select(TryReadSequenceableMethodRef).ToList(),
				Globals = TryXml(TryRead<string>(TryRead<object>(arg, "Globals"), "Parameters")),
				PreTaskDelayTime = TryTimeSpan(TryReadValue<double>(arg, "PreTaskDelayTime")),
				PostTaskDelayTime = TryTimeSpan(TryReadValue<double>(arg, "PostTaskDelayTime")),
				PostTaskPause = TryReadValue<bool>(arg, "PostTaskPause"),
				PrePost = TryReadPrePost(TryRead<object>(arg, "PrePost")),
				InjectionNumber = TryReadValue<int>(arg, "InjectionNumber"),
				Runtime = TryTimeSpan(TryReadValue<double>(arg, "Runtime")),
				ExperimentalRecords = TryReadList(arg, "ExperimentalRecords").Select(TryReadExperimentalRecord).ToList(),
				InjectionId = TryReadValue<Guid>(arg, "InjectionId"),
				LookAheadTaskId = TryReadValue<Guid>(arg, "LookAheadTaskId"),
				LoadAheadTask = TryReadTask(TryRead<object>(arg, "LoadAheadTask")),
				AnalysisMethodDetails = TryReadAnalysisMethodRef(TryRead<object>(arg, "AnalysisMethodDetails")),
			};
		}

		/// <summary>
		/// Maps the pre/post block, with each list entry holding an optional Pre and Post function.
		/// </summary>
		private static PrePost TryReadPrePost(object arg)
		{
			if (arg == null)
				return null;
			return new PrePost()
			{
				TaskType = TryReadEnum(arg, "TaskType"),
				PrePostFunctions = TryReadList(arg, "PrePostFunctions").Select(TryReadPrePostFunctionPair).ToList(),
				InjectionId = TryReadValue<Guid>(arg, "InjectionId"),
			};
		}

		private static PrePostFunctionPair TryReadPrePostFunctionPair(object arg)
		{
			if (arg == null)
				return null;
			return new PrePostFunctionPair()
			{
				Pre = TryReadPrePostFunction(TryRead<object>(arg, "Pre")),
				Post = TryReadPrePostFunction(TryRead<object>(arg, "Post")),
			};
		}

		/// <summary>
		/// The name comes from the member called FunctionName, and Runtime is read as minutes.
		/// </summary>
		private static PrePostFunction TryReadPrePostFunction(object arg)
		{
			if (arg == null)
				return null;
			return new PrePostFunction()
			{
				Name = TryRead<string>(arg, "FunctionName"),
				Runtime = TryTimeSpan(TryReadValue<double>(arg, "Runtime")),
			};
		}

		/// <summary>
		/// AnalysisType comes from a member called Type; Version is only filled when that member is
		/// declared exactly int.
		/// </summary>
		private static AnalysisMethodRef TryReadAnalysisMethodRef(object arg)
		{
			if (arg == null)
				return null;
			return new AnalysisMethodRef()
			{
				Name = TryRead<string>(arg, "Name"),
				AnalysisType = TryRead<string>(arg, "Type"),
				Version = TryReadValue<int>(arg, "Version"),
			};
		}

		/// <summary>
		/// The Id comes from a member called Guid, and the record text must be well-formed XML, or
		/// TryXml throws.
		/// </summary>
		private static ExperimentalRecord TryReadExperimentalRecord(object arg)
		{
			if (arg == null)
				return null;
			return new ExperimentalRecord()
			{
				Id = TryReadValue<Guid>(arg, "Guid"),
				Record = TryXml(TryRead<string>(arg, "RecordAsString")),
				RecordFormat = TryRead<string>(arg, "RecordFormat"),
			};
		}

		/// <summary>
		/// The method Guid sits one level down, on the MethodReference object's MethodId member;
		/// either being absent gives null.
		/// </summary>
		private static SequenceableMethodRef TryReadSequenceableMethodRef(object arg)
		{
			if (arg == null)
				return null;
			return new SequenceableMethodRef()
			{
				Method = TryGuid(TryRead<string>(TryRead<object>(arg, "MethodReference"), "MethodId")),
				PromotedParameters = TryReadList(arg, "PromotedParameters").Select(TryReadAcqPromotedParameter).ToList(),
				SequenceableId = TryReadValue<Guid>(arg, "SequenceableId"),
				InjectionDataId = TryReadValue<Guid>(arg, "InjectionDataId"),
				LoadAheadEnabled = TryReadValue<bool>(arg, "LoadAheadEnabled"),
			};
		}

		/// <summary>
		/// ValueAsString reads the member called Value; a non-string value is converted with its
		/// ToString.
		/// </summary>
		private static PromotedParameter TryReadPromotedParameter(object arg)
		{
			if (arg == null)
				return null;
			return new PromotedParameter()
			{
				UdfPath = TryRead<string>(arg, "UdfPath"),
				ValuePath = TryRead<string>(arg, "ValuePath"),
				FieldPath = TryRead<string>(arg, "FieldPath"),
				ValueAsString = TryRead<string>(arg, "Value"),
			};
		}

		/// <summary>
		/// Value is read by calling a parameterless GetValue method on the nested Value object,
		/// which TryReadObject supports; its result is used as a string or converted with ToString.
		/// </summary>
		private static AcqPromotedParameter TryReadAcqPromotedParameter(object arg)
		{
			if (arg == null)
				return null;
			return new AcqPromotedParameter()
			{
				XPath = TryRead<string>(arg, "XPath"),
				Value = TryRead<string>(TryRead<object>(arg, "Value"), "GetValue"),
				FieldPath = TryRead<string>(arg, "FieldPath"),
			};
		}

		/// <summary>
		/// Sequenceables become a list of the entries' Id Guids, with null for any entry lacking a
		/// Guid-typed Id.
		/// </summary>
		private static Group TryReadGroup(object arg)
		{
			if (arg == null)
				return null;
			return new Group()
			{
				Name = TryRead<string>(arg, "Name"),
				Sequenceables = TryReadList(arg, "Sequenceables").Select(s => TryReadValue<Guid>(s, "Id")).ToList(),
			};
		}

		private static Sequence TryReadSequence(object arg)
		{
			if (arg == null)
				return null;
			return new Sequence()
			{
				Name = TryRead<string>(arg, "Name"),
				Transitions = TryReadList(arg, "Transitions").Select(TryReadTransition).ToList(),
			};
		}

		/// <summary>
		/// All five transition parts are read as text, so non-string members are converted with
		/// ToString.
		/// </summary>
		private static Transition TryReadTransition(object arg)
		{
			if (arg == null)
				return null;
			return new Transition()
			{
				StartState = TryRead<string>(arg, "StartState"),
				Event = TryRead<string>(arg, "Event"),
				Guard = TryRead<string>(arg, "Guard"),
				Action = TryRead<string>(arg, "Action"),
				EndState = TryRead<string>(arg, "EndState"),
			};
		}

		/// <summary>
		/// Treats the number as minutes. For example, 1.5 becomes 00:01:30. NaN and null give null,
		/// while infinity or a value beyond the TimeSpan range makes FromMinutes throw.
		/// </summary>
		private static TimeSpan? TryTimeSpan(double? val)
		{
			if (val == null || double.IsNaN(val.Value))
				return null;
			return TimeSpan.FromMinutes(val.Value);
		}

		/// <summary>
		/// Properties become a dictionary keyed by each entry's Key. A null key or a repeated key
		/// makes ToDictionary throw, and each entry's Value list is mapped with TryReadProperty.
		/// </summary>
		private static SampleList TryReadSampleList(object list)
		{
			if (list == null)
				return null;
			return new SampleList()
			{
				Common = TryReadCommon(TryRead<object>(list, "Common")),
				DefaultMethodId = TryReadValue<Guid>(list, "DefaultMethodId"),
				Rows = TryReadList(list, "Rows").Select(TryReadRow).ToList(),
				SampleTrayDefinitions = TryReadList(list, "SampleTrayDefinitions").Select(TryReadSampleTray).ToList(),
				DefaultRow = TryReadRow(TryRead<object>(list, "DefaultRow")),
				Id = TryReadValue<Guid>(list, "Guid"),
				SampleSourceType = TryRead<string>(list, "SampleSourceType"),
				SampleSourceName = TryRead<string>(list, "SampleSourceName"),
				SampleSourceId = TryGuid(TryRead<string>(list, "SampleSourceId")),
				Properties = TryReadList(list, "Properties").ToDictionary(p => TryRead<string>(p, "Key"), p => TryReadList(p, "Value").Select(TryReadProperty).ToList()),
			};
		}

		/// <summary>
		/// Location is only filled when the member is declared exactly int.
		/// </summary>
		private static SampleTray TryReadSampleTray(object arg)
		{
			if (arg == null)
				return null;
			return new SampleTray()
			{
				SampleHolderXml = TryXml(TryRead<string>(arg, "SampleHolderXml")),
				SampleTrayId = TryRead<string>(arg, "SampleTrayId"),
				Location = TryReadValue<int>(arg, "Location"),
			};
		}

		/// <summary>
		/// Maps one sample row, including its three promoted-parameter lists, nested sample and
		/// component list.
		/// </summary>
		private static SampleRow TryReadRow(object arg)
		{
			if (arg == null)
				return null;
			return new SampleRow()
			{
				Id = TryReadValue<Guid>(arg, "Id"),
				MethodId = TryReadValue<Guid>(arg, "MethodId"),
				IsSelectedToRun = TryReadValue<bool>(arg, "IsSelectedToRun"),
				AcquisitionPromotedParameters = TryReadList(arg, "AcquisitionPromotedParameters").Select(TryReadPromotedParameter).ToList(),
				ProcessingPromotedParameters = TryReadList(arg, "ProcessingPromotedParameters").Select(TryReadPromotedParameter).ToList(),
				SamplePromotedParameters = TryReadList(arg, "SamplePromotedParameters").Select(TryReadPromotedParameter).ToList(),
				Sample = TryReadSample(TryRead<object>(arg, "Sample")),
				AcqComponentList = TryReadList(arg, "AcqComponentList").Select(TryReadAcqComponent).ToList(),
				Common = TryReadCommon(TryRead<object>(arg, "Common")),
				AcquisitionMethodRootId = TryReadValue<Guid>(arg, "AcquisitionMethodRootId"),
			};
		}

		/// <summary>
		/// StartTime, EndTime and RetentionTime all come from the same nested AcquisitionTimes
		/// object, which is fetched once for each. Its values are minutes.
		/// </summary>
		private static AcqComponent TryReadAcqComponent(object arg)
		{
			if (arg == null)
				return null;
			return new AcqComponent()
			{
				Version = TryReadValue<int>(arg, "Version"),
				Name = TryRead<string>(arg, "Name"),
				Id = TryReadValue<Guid>(arg, "Id"),
				IonizationType = TryRead<string>(arg, "IonizationType"),
				Polarity = TryRead<string>(arg, "Polarity"),
				ScanTime = TryTimeSpan(TryReadValue<double>(arg, "ScanTime")),
				Precursor = TryReadValue<double>(arg, "Precursor"),
				Product = TryReadValue<double>(arg, "Product"),
				StartTime = TryTimeSpan(TryReadValue<double>(TryRead<object>(arg, "AcquisitionTimes"), "StartTime")),
				EndTime = TryTimeSpan(TryReadValue<double>(TryRead<object>(arg, "AcquisitionTimes"), "EndTime")),
				RetentionTime = TryTimeSpan(TryReadValue<double>(TryRead<object>(arg, "AcquisitionTimes"), "RetentionTime")),
				ConeVoltage = TryReadVoltageComponent(TryRead<object>(arg, "ConeVoltage")),
				CollisionEnergyVoltage = TryReadVoltageComponent(TryRead<object>(arg, "CollisionEnergyVoltage")),
			};
		}

		/// <summary>
		/// The four ramp values come from the nested Ramp object, fetched once for each; with no
		/// Ramp they are all null while Voltage can still be set.
		/// </summary>
		private static VoltageComponent TryReadVoltageComponent(object arg)
		{
			if (arg == null)
				return null;
			return new VoltageComponent()
			{
				Voltage = TryReadValue<double>(arg, "Voltage"),
				StartVoltage = TryReadValue<double>(TryRead<object>(arg, "Ramp"), "StartVoltage"),
				EndVoltage = TryReadValue<double>(TryRead<object>(arg, "Ramp"), "EndVoltage"),
				StartMass = TryReadValue<double>(TryRead<object>(arg, "Ramp"), "StartMass"),
				EndMass = TryReadValue<double>(TryRead<object>(arg, "Ramp"), "EndMass"),
			};
		}

		/// <summary>
		/// The Id comes from the member called Guid. AcquisitionStartTime prefers AcquaStartTime
		/// and uses AcquisitionStartTime only when the first gives null.
		/// </summary>
		private static Sample TryReadSample(object arg)
		{
			if (arg == null)
				return null;
			return new Sample()
			{
				Id = TryReadValue<Guid>(arg, "Guid"),
				Name = TryRead<string>(arg, "Name"),
				Description = TryRead<string>(arg, "Description"),
				AssayConditions = TryRead<string>(arg, "AssayConditions"),
				BracketGroup = TryRead<string>(arg, "BracketGroup"),
				Dose = TryReadValue<double>(arg, "Dose"),
				DosingRoute = TryRead<string>(arg, "DosingRoute"),
				Day = TryRead<string>(arg, "Day"),
				EcordId = TryRead<string>(arg, "ECordID"),
				ExperimentalConcentration = TryRead<string>(arg, "ExperimentalConcentration"),
				Gender = TryRead<string>(arg, "Gender"),
				GroupId = TryRead<string>(arg, "GroupID"),
				Matrix = TryRead<string>(arg, "Matrix"),
				SolventDelay = TryTimeSpan(TryReadValue<double>(arg, "SolventDelay")),
				Species = TryRead<string>(arg, "Species"),
				SubjectId = TryRead<string>(arg, "SubjectID"),
				Time = TryTimeSpan(TryReadValue<double>(arg, "Time")),
				InjectionId = TryRead<string>(arg, "InjectionID"),
				OriginalSampleId = TryGuid(TryRead<string>(arg, "OriginalSampleID")),
				MolForm = TryRead<string>(arg, "MolForm"),
				Preparation = TryRead<string>(arg, "Preparation"),
				SampleHolder = TryRead<string>(arg, "SampleHolder"),
				BatchId = TryRead<string>(arg, "BatchId"),
				StudyId = TryRead<string>(arg, "StudyID"),
				StudyName = TryRead<string>(arg, "StudyName"),
				SampleType = TryReadEnum(arg, "SampleType"),
				SampleLevel = TryRead<string>(arg, "SampleLevel"),
				SampleWeight = TryReadValue<double>(arg, "SampleWeight"),
				Dilution = TryReadValue<double>(arg, "Dilution"),
				ReplicateNumber = TryReadValue<int>(arg, "ReplicateNumber"),
				WellPosition = TryRead<string>(arg, "WellPosition"),
				InjectionVolume = TryReadValue<double>(arg, "InjectionVolume"),
				AcquisitionRunTime = TryTimeSpan(TryReadValue<double>(arg, "AcquisitionRunTime")),
				AcquisitionStartTime = TryRead<string>(arg, "AcquaStartTime") ?? TryRead<string>(arg, "AcquisitionStartTime"),
				SubmittedBy = TryRead<string>(arg, "SubmittedBy"),
				ProcessingFunction = TryRead<string>(arg, "ProcessingFunction"),
				ProcessingSequenceNumber = TryReadValue<int>(arg, "ProcessingSequenceNumber"),
				ProcessingOptions = TryRead<string>(arg, "ProcessingOptions"),
				Customs = TryReadList(arg, "Customs").Select(TryReadCustom).ToList(),
				AcquisitionMethodRef = TryReadGuidReference(TryRead<object>(arg, "AcquisitionMethodRef")),
				PromotedParameters = TryReadList(arg, "PromotedParameters").Select(TryReadSamplePromotedParameter).ToList(),
				Properties = TryReadList(arg, "Properties").ToDictionary(p => TryRead<string>(p, "Key"), p => TryReadList(p, "Value").Select(TryReadProperty).ToList()),
			};
		}

		private static SamplePromotedParameter TryReadSamplePromotedParameter(object arg)
		{
			if (arg == null)
				return null;
			return new SamplePromotedParameter()
			{
				FieldName = TryRead<string>(arg, "FieldName"),
				DisplayName = TryRead<string>(arg, "DisplayName"),
				DisplayValue = TryRead<string>(arg, "DisplayValue"),
			};
		}

		/// <summary>
		/// FolderId and Version fill only when declared exactly long and uint.
		/// </summary>
		private static GuidReference TryReadGuidReference(object arg)
		{
			if (arg == null)
				return null;
			return new GuidReference()
			{
				ApplicationInfo = TryReadApplicationInfo(TryRead<object>(arg, "ApplicationInfo")),
				Description = TryRead<string>(arg, "Description"),
				ReferenceType = TryReadEnum(arg, "ReferenceType"),
				ReferenceOf = TryRead<string>(arg, "ReferenceOf"),
				ItemName = TryRead<string>(arg, "ItemName"),
				Folder = TryRead<string>(arg, "Folder"),
				LastModified = TryRead<string>(arg, "LastModified"),
				LastModifier = TryRead<string>(arg, "LastModifier"),
				FolderId = TryReadValue<long>(arg, "FolderId"),
				Version = TryReadValue<uint>(arg, "Version"),
				Format = TryReadEnum(arg, "Format"),
				Reference = TryReadValue<Guid>(arg, "Reference"),
				IsList = TryReadValue<bool>(arg, "IsList"),
			};
		}

		/// <summary>
		/// The metadata list becomes a dictionary keyed by each entry's Name, so a null or repeated
		/// Name makes ToDictionary throw.
		/// </summary>
		private static ApplicationItemReferenceInfo TryReadApplicationInfo(object arg)
		{
			if (arg == null)
				return null;
			return new ApplicationItemReferenceInfo()
			{
				ApplicationItem = TryRead<string>(arg, "ApplicationItem"),
				ReferenceMetaData = TryReadList(arg, "ReferenceMetaData").ToDictionary(m => TryRead<string>(m, "Name"), m => TryRead<string>(m, "Value")),
			};
		}

		/// <summary>
		/// DataTypeCode is an enum name, taken from the member's declared type.
		/// </summary>
		private static Custom TryReadCustom(object arg)
		{
			if (arg == null)
				return null;
			return new Custom()
			{
				Name = TryRead<string>(arg, "Name"),
				Unit = TryRead<string>(arg, "Unit"),
				DataTypeCode = TryReadEnum(arg, "DataTypeCode"),
				Value = TryRead<string>(arg, "Value"),
				Source = TryRead<string>(arg, "Source"),
				InvalidReason = TryRead<string>(arg, "InvalidReason"),
			};
		}

		/// <summary>
		/// Shared by jobs, tasks, sample lists and rows. Its Properties dictionary follows the same
		/// key rules as the one in TryReadSampleList.
		/// </summary>
		private static Common TryReadCommon(object c)
		{
			if (c == null)
				return null;
			return new Common()
			{
				SystemName = TryRead<string>(c, "SystemName"),
				SystemType = TryRead<string>(c, "SystemType"),
				Name = TryRead<string>(c, "Name"),
				SchemaVersion = TryRead<string>(c, "SchemaVersion"),
				Type = TryRead<string>(c, "Type"),
				Description = TryRead<string>(c, "Description"),
				Origin = TryRead<string>(c, "Origin"),
				Category = TryRead<string>(c, "Category"),
				Remark = TryRead<string>(c, "Remark"),
				Properties = TryReadList(c, "Properties").ToDictionary(p => TryRead<string>(p, "Key"), p => TryReadList(p, "Value").Select(TryReadProperty).ToList()),
			};
		}

		/// <summary>
		/// FieldId text must parse as a Guid when present.
		/// </summary>
		private static ScalarProperty TryReadProperty(object p)
		{
			if (p == null)
				return null;
			return new ScalarProperty()
			{
				PropertyName = TryRead<string>(p, "PropertyName"),
				Label = TryRead<string>(p, "Label"),
				Unit = TryRead<string>(p, "Unit"),
				Format = TryRead<string>(p, "Format"),
				DataTypeCode = TryReadEnum(p, "DataTypeCode"),
				Fault = TryReadValue<int>(p, "Fault"),
				FieldId = TryGuid(TryRead<string>(p, "FieldId")),
				InvalidReason = TryRead<string>(p, "InvalidReason"),
				LimitInfo = TryRead<string>(p, "LimitInfo"),
				Value = TryRead<string>(p, "Value"),
			};
		}

		/// <summary>
		/// Id and OriginalId come from members named ID and OriginalID, read as text and then
		/// parsed as Guids.
		/// </summary>
		private static AnalysisMethod TryReadAnalysisMethod(object p)
		{
			if (p == null)
				return null;
			return new AnalysisMethod()
			{
				Name = TryRead<string>(p, "Name"),
				AnalysisType = TryRead<string>(p, "AnalysisType"),
				InstanceData = TryXml(TryRead<string>(p, "InstanceData")),
				AnalysisTypeTag = TryRead<string>(p, "AnalysisTypeTag"),
				Id = TryGuid(TryRead<string>(p, "ID")),
				OriginalId = TryGuid(TryRead<string>(p, "OriginalID")),
				Version = TryReadValue<int>(p, "Version"),
			};
		}

		/// <summary>
		/// Looks up GetXElement on the declared type from TryReadObject, not on the runtime type.
		/// It must take no parameters and return exactly XElement, or the method is treated as
		/// absent and null comes back.
		/// </summary>
		private static XmlData TryUnwrapMethod(Tuple<Type, object> obj)
		{
			if (obj.Item2 == null)
				return null;
			var method = obj.Item1.GetMethod("GetXElement", Type.EmptyTypes);
			if (method == null || method.ReturnType != typeof(XElement))
				return null;
			var ret = (XElement)method.Invoke(obj.Item2, null);
			if (ret == null)
				return null;
			return new XmlData(ret);
		}

		/// <summary>
		/// Any member whose declared type is IEnumerable and whose value is not null is returned as
		/// a lazy sequence of objects. A string member would yield its characters. Anything else
		/// gives an empty sequence, so callers can always Select and ToList without a null check.
		/// </summary>
		private static IEnumerable<object> TryReadList(object value, string memberName)
		{
			var t = TryReadObject(value, memberName);
			if (t.Item2 == null || !typeof(IEnumerable).IsAssignableFrom(t.Item1))
				return Enumerable.Empty<object>();
			return ((IEnumerable)t.Item2).Cast<object>();
		}
	}
}
