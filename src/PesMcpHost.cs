using System.Net;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using OBLELIX.Models;
namespace OBLELIX;
/// <summary>
/// _path is filled only by Start, so LocalUrl and EndpointPath hold just the port until then.
/// _operations maps each operation_id to the argument signature and the cached result, and it lives
/// for the whole host session. _active and _activeId describe the single running tool call, and
/// they are read and written under _sync. _requests holds in-flight handler tasks, and it is locked
/// on itself rather than on _sync.
/// </summary>
internal sealed class PesMcpHost{internal const int Port=37861;string _path="";readonly Func<string,JsonElement,CancellationToken,Task<object>> _execute;readonly Action<string> _status;readonly HttpListener _listener=new();readonly CancellationTokenSource _shutdown=new();readonly SemaphoreSlim _toolGate=new(1,1);readonly List<Task>_requests=[];readonly object _sync=new();readonly Dictionary<string,(string Signature,object Result)> _operations=new(StringComparer.Ordinal);IDisposable? _lease;StreamWriter? _log;Task? _loop;CancellationTokenSource? _active;string? _activeId;bool _userStopped;internal string LogPath{get;private set;}="";internal string LocalUrl=>"http://127.0.0.1:"+Port+_path;internal string EndpointPath=>_path;
static readonly JsonSerializerOptions JsonOptions=new(){Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping};internal PesMcpHost(Func<string,JsonElement,CancellationToken,Task<object>> execute,Action<string> status){_execute=execute;_status=status;}
/// <summary>
/// The log name joins the UTC start time with the first 8 hex characters of a new GUID, so two
/// hosts started in the same second still get distinct files. AutoFlush writes each log line to
/// disk as it is logged. If any step throws, the listener, log and lease are released before
/// rethrowing, so a failed Start holds nothing. Start is not meant to be called twice on one
/// instance.
/// </summary>
internal void Start(){_lease=PesAiExecutionGate.Acquire();try{_path=PesMcpSettings.LoadOrCreatePath();var directory=AppSettings.Paths.AiLogDirectory;Directory.CreateDirectory(directory);LogPath=Path.Combine(directory,"pes-mcp-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8]+".jsonl");_log=new(LogPath,false,new UTF8Encoding(false)){AutoFlush=true};_listener.Prefixes.Add("http://127.0.0.1:"+Port+"/");_listener.Start();Log("mcp_started","MCP 연결 수신 시작",new{Port,LogVersion=3,ProtocolVersion="2025-06-18"});_loop=ListenAsync();}catch{_listener.Close();_log?.Dispose();_log=null;_lease.Dispose();_lease=null;throw;}}
/// <summary>
/// _userStopped is never reset in this class, so after one Cancel every later tool call on this
/// host returns user_stopped. The call that is running is cancelled through its linked token
/// source.
/// </summary>
internal void Cancel(){lock(_sync){_userStopped=true;_active?.Cancel();}}
/// <summary>
/// The order matters. Cancelling the shutdown token and closing the listener makes the pending
/// GetContextAsync throw, which ends ListenAsync. Pending handlers are copied under the lock and
/// awaited, so the stop entry is the last log line and the writer is disposed only after every
/// handler is done with it.
/// </summary>
internal async Task StopAsync(){_shutdown.Cancel();Cancel();_listener.Close();if(_loop!=null)await _loop;Task[] pending;lock(_requests)pending=[.. _requests];await Task.WhenAll(pending);Log("mcp_stopped","MCP 연결 종료",new{});_log?.Dispose();_log=null;_lease?.Dispose();_lease=null;}
/// <summary>
/// At most 16 handlers run at once. Completed tasks are pruned first, so a 17th concurrent request
/// gets 503 at once instead of waiting in a queue. A listener closed by StopAsync throws
/// HttpListenerException or ObjectDisposedException, which ends the loop quietly.
/// </summary>
async Task ListenAsync(){while(!_shutdown.IsCancellationRequested){HttpListenerContext context;try{context=await _listener.GetContextAsync();}catch(Exception ex) when(ex is HttpListenerException or ObjectDisposedException){break;}lock(_requests){_requests.RemoveAll(t=>t.IsCompleted);if(_requests.Count>=16){context.Response.StatusCode=503;context.Response.Close();continue;}_requests.Add(Task.Run(()=>HandleAsync(context)));}}}
async Task HandleAsync(HttpListenerContext context){var request=context.Request;var response=context.Response;object? id=null;try{if(request.Url?.AbsolutePath!=_path||request.Url.Host!="127.0.0.1"){response.StatusCode=404;return;}if(request.Headers["Origin"]is{}origin&&origin!="https://chatgpt.com"){response.StatusCode=403;return;}if(request.HttpMethod!="POST"){response.StatusCode=405;response.Headers["Allow"]="POST";return;}var protocolVersion=request.Headers["MCP-Protocol-Version"];if(!(request.ContentType??"").StartsWith("application/json",StringComparison.OrdinalIgnoreCase)){response.StatusCode=415;return;}if(request.ContentLength64>1048576){response.StatusCode=413;return;}using var readCts=CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);readCts.CancelAfter(TimeSpan.FromSeconds(15));using var stream=new MemoryStream();var buffer=new byte[4096];int bytes;while((bytes=await request.InputStream.ReadAsync(buffer,readCts.Token))!=0){if(stream.Length+bytes>1048576){response.StatusCode=413;return;}stream.Write(buffer,0,bytes);}var message=JsonDocument.Parse(stream.ToArray());
// A root that is not an object, or that lacks jsonrpc "2.0", gets -32600 with a null id, because
// the id has not been read yet at this point.
try{var root=message.RootElement;if(root.ValueKind!=JsonValueKind.Object||Text(root,"jsonrpc")!="2.0"){await SendAsync(response,new{jsonrpc="2.0",id,error=new{code=-32600,message="Invalid JSON-RPC request"}});return;}
// The id is cloned because the JsonDocument is disposed in the finally. The MCP-Protocol-Version
// header is optional, but when present on any method other than initialize it must be one of the
// two supported versions, or the request gets 400. A missing params becomes an empty object, so
// later property lookups work on an object.
bool hasId=root.TryGetProperty("id",out var rpcId);if(hasId){if(rpcId.ValueKind is not(JsonValueKind.String or JsonValueKind.Number)){response.StatusCode=400;return;}id=rpcId.Clone();}var method=Text(root,"method");if(method!="initialize"&&protocolVersion!=null&&protocolVersion!="2025-03-26"&&protocolVersion!="2025-06-18"){response.StatusCode=400;return;}var envelope=root.TryGetProperty("params",out var p)?p:JsonSerializer.SerializeToElement(new{});
// A message with no id is a notification and never gets a JSON-RPC body. Cancellation compares raw
// JSON text, so requestId 7 matches an active call id of 7 but not "7". Any other method sent
// without an id is rejected with 400, and accepted notifications get 202.
if(!hasId){if(method=="notifications/cancelled"&&envelope.TryGetProperty("requestId",out var cancelledId))lock(_sync)if(_activeId==cancelledId.GetRawText())_active?.Cancel();if(!method.StartsWith("notifications/",StringComparison.Ordinal)){response.StatusCode=400;return;}response.StatusCode=202;return;}
// Initialize echoes 2025-03-26 only when the client asks for exactly that. Any other requested
// version, or none, gets 2025-06-18. The instructions string is the policy text the client sees at
// connection time. Ping returns an empty object, which is non-null and so counts as a result. An
// unknown method yields null.
object result=method switch
{
"initialize"=>new{protocolVersion=Text(envelope,"protocolVersion")switch{"2025-03-26"=>"2025-03-26",_=>"2025-06-18"},capabilities=new{tools=new{listChanged=false}},serverInfo=new{name="phaser-pes-pilot",version="0.5.0"},instructions="Operate only the user's live PES. For each user task first call pes_begin_control, keep its control_id for ALL live tools, then call pes_get_context. Keep the PES-only task session across tool calls and reasoning; external apps stay usable. Before screenshot/UI input call pes_request_ui_control, poll pes_get_ui_control_status until granted, then call pes_release_ui_control immediately after the UI phase. Never retry a declined approval. Always call pes_end_control BEFORE your final reply or any question in chat; in-PES business questions use pes_request_decision within the current task; do not end between steps. Never begin again automatically after a cancellation/timeout. An ended task requires a new user request before another begin. Supports shape batches, pipe batches, workspace, obstacles, move, HMB paste and Pipe/Equipment/Instrument workbook TSV paste (including combo cells). Prefer structured paste over individual UI edits. Use pes_get_workbook_data for targeted W1/W2/W3/R1 TSV reads; R1 lookup does not run or verify calculations. Use only listed MCP tools; guide tool names map to pes_ prefixed names. Keep the current context between calls; inspect per-item results. PDF files are read by ChatGPT, not uploaded to this server. Never claim execution without the host result."},
"ping"=>new{},
"tools/list"=>new{tools=ToolDefinitions()},
"tools/call"=>await CallAsync(Text(envelope,"name"),envelope,rpcId.GetRawText()),
_=>null
};
// A JsonException from parsing is reported as -32700, with a null id if it came before the id was
// read. Any other exception is logged by type name only and turned into a 500 when the headers can
// still be changed. The response is always closed, and errors from closing are ignored.
if(method=="initialize")await SendAsync(response,new{jsonrpc="2.0",id,result});
else if(result==null)await SendAsync(response,new{jsonrpc="2.0",id,error=new{code=-32601,message="Method not found"}});
else await SendAsync(response,new{jsonrpc="2.0",id,result});}finally{message.Dispose();}}catch(JsonException){try{await SendAsync(response,new{jsonrpc="2.0",id,error=new{code=-32700,message="Invalid JSON"}});}catch{}}catch(Exception ex){Log("mcp_transport_error","MCP 통신 중단",new{Error=ex.GetType().Name});try{response.StatusCode=500;}catch{}}finally{try{response.Close();}catch{}}}
/// <summary>
/// ContentLength64 is set before writing, so HttpListener sends a fixed-length response rather than
/// a chunked one.
/// </summary>
static async Task SendAsync(HttpListenerResponse response,object payload){var bytes=JsonSerializer.SerializeToUtf8Bytes(payload,JsonOptions);response.ContentType="application/json; charset=utf-8";response.ContentLength64=bytes.Length;await response.OutputStream.WriteAsync(bytes);}
/// <summary>
/// The advertised catalog is rebuilt and each entry serialized on every call, so only names listed
/// by tools/list can run. Rejections come back as tool results with isError true, not as JSON-RPC
/// errors.
/// </summary>
async Task<object> CallAsync(string name,JsonElement request,string requestId){if(!ToolDefinitions().Any(t=>Text(JsonSerializer.SerializeToElement(t),"name")==name))return ToolResult(new{status="unsupported_tool"},true);
// Arguments must be a JSON object, and a missing arguments property is rejected too.
if(!(request.TryGetProperty("arguments",out var args)&&args.ValueKind==JsonValueKind.Object))return ToolResult(new{status="invalid_arguments"},true);
// WaitAsync(0) does not wait. When another tool call holds the single permit, this one returns
// busy at once and nothing is executed.
if(!await _toolGate.WaitAsync(0))return ToolResult(new{status="busy",message="Another PES call is running. No action executed."},true);
// reserved records whether a placeholder entry was added to _operations. Only then do the result
// and error paths overwrite that entry.
string operation="";string signature="";bool reserved=false;
// Mutating tools need an operation_id of 8 to 80 ASCII letters, digits, hyphens or underscores.
// The signature sorts argument names ordinally, so {"b":1,"a":2} and {"a":2,"b":1} give the same
// name:{"a":2,"b":1} text. A repeated id with the same signature returns the cached result without
// running again, and a repeated id with different arguments is a conflict. The outcome_unknown
// placeholder is stored before execution and is replaced only once a result or exception arrives.
try{if(IsMutation(name)){operation=Text(args,"operation_id");if(operation.Length is<8 or>80||operation.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&c!='_'))return ToolResult(new{status="invalid_operation_id"},true);signature=name+":"+JsonSerializer.Serialize(args.EnumerateObject().OrderBy(x=>x.Name,StringComparer.Ordinal).ToDictionary(x=>x.Name,x=>x.Value.Clone()));if(_operations.TryGetValue(operation,out var previous))return previous.Signature==signature?previous.Result:ToolResult(new{status="operation_id_conflict",message="An operation_id cannot identify different arguments."},true);if(_operations.Count>=10000)return ToolResult(new{status="session_limit",message="Session limit: 10000 operation IDs. Stop and restart the local connection."},true);_operations.Add(operation,(signature,ToolResult(new{status="outcome_unknown",message="Inspect current state; never blindly repeat with a new operation_id."},true)));reserved=true;}
// The call is cancelled after 10 minutes, on shutdown, by Cancel, or by a matching
// notifications/cancelled. When the user has stopped, the return happens after reservation, so
// that operation_id keeps the outcome_unknown placeholder.
using var cts=CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);cts.CancelAfter(TimeSpan.FromMinutes(10));lock(_sync){if(_userStopped)return ToolResult(new{status="user_stopped",message="User cancelled AI control. Reconnect in PES before sending a new request. Do not retry automatically."},true);_active=cts;_activeId=requestId;}
// The execute delegate gets a clone of the arguments, so it does not depend on the request
// document that HandleAsync disposes. For a visual reply, only its metadata is inspected and
// logged, never the image frame.
try{_status("MCP request: "+name);Log("mcp_tool_start","ChatGPT에서 받은 PES 도구 요청",new{Tool=name,Arguments=args});var data=await _execute(name,args.Clone(),cts.Token);var metadata=data is PesMcpVisualReply visual?visual.Metadata:data;var element=JsonSerializer.SerializeToElement(metadata);
// The status is an empty string when the result has no string status, and an empty status is in
// neither list below.
string resultStatus=Text(element,"status");
// These statuses mean a finished, successful step, so the result goes out with isError false.
bool listed=resultStatus is"context"or"created"or"help"or"shape_batch_result"or"workspace_prepared"or"run_status"or"hmb_pasted"or"pipe_connection_state"or"workbook_paste_layout"or"workbook_read_catalog"or"pipe_batch_result"or"routing_obstacles"or"shape_move_result"or"ui_actions_result"or"hmb_paste_layout"or"workbook_catalog"or"workbook_pasted"or"control_started"or"workbook_data"or"ui_screenshot"or"control_ended";
// The value computed here becomes the isError flag. The UI-control, decision and OPC-state
// statuses are normal waiting or reading states, so they are also not errors. Any status outside
// both lists, including an unknown one, is marked as an error.
bool awaiting=!listed&&!(resultStatus=="opc_state"||resultStatus=="ui_control_none"||resultStatus=="ui_control_pending"||resultStatus=="ui_control_granted"||resultStatus=="ui_control_declined"||resultStatus=="ui_control_expired"||resultStatus=="ui_control_released"||resultStatus=="decision_pending"||resultStatus=="decision_answered"||resultStatus=="decision_cancelled");
// For these batch statuses the completed flag decides the error mark. For example,
// delete_batch_result with completed false or missing gives isError true, and with completed true
// gives false.
if(resultStatus=="opc_pair_batch_result"||resultStatus=="delete_batch_result"||resultStatus=="anchor_reconnect_batch_result"||resultStatus=="shape_move_batch_result"||resultStatus=="shape_group_move_result")awaiting=!(element.TryGetProperty("completed",out var completed)&&completed.ValueKind==JsonValueKind.True);
// The cached result replaces the placeholder, so a transport retry with the same operation_id and
// arguments gets this exact response.
var result=ToolResult(data,awaiting);if(reserved)_operations[operation]=(signature,result);Log("mcp_tool_result","PES 실행 결과 반환",new{Tool=name,Result=metadata});return result;}
finally{lock(_sync){_active=null;_activeId=null;}}}
catch(Exception ex){var result=ToolResult(new{status="stopped_or_failed",message=ex.Message,note=reserved?"May have changed PES. Inspect live state before any new operation.":"No placement requested."},true);if(reserved)_operations[operation]=(signature,result);Log("mcp_tool_error","PES 도구 중단 또는 오류",new{Tool=name,Error=ex.GetType().Name,ex.Message});return result;}
finally{_toolGate.Release();_status("MCP ready · Send commands and files from ChatGPT.");}}
/// <summary>
/// The text part always holds the serialized metadata, or the whole data when it is not a visual
/// reply. When a frame is present, its image is added as a second part, using the base64 payload
/// after the first comma of its data URL.
/// </summary>
static object ToolResult(object data,bool error){var frame=data as PesMcpVisualReply;var content=new List<object>{new{type="text",text=JsonSerializer.Serialize(frame?.Metadata??data,JsonOptions)}};if(frame?.Frame is{}image)content.Add(new{type="image",mimeType="image/png",data=image.DataUrl[(image.DataUrl.IndexOf(',')+1)..]});return new{content,isError=error};}
/// <summary>
/// Writes are serialized under _sync, so lines from concurrent handlers do not interleave. After
/// StopAsync clears _log, calls do nothing. An IOException is reported through the status callback
/// rather than thrown back to the tool call.
/// </summary>
internal void Log(string kind,string description,object data){lock(_sync)try{_log?.WriteLine(JsonSerializer.Serialize(new{Timestamp=DateTime.UtcNow,Kind=kind,Description=description,Data=data},JsonOptions));}catch(IOException){_status("Failed to save the MCP log · Check the execution results.");}}
/// <summary>
/// Returns an empty string when the element is not an object, the key is missing, or the value is
/// not a JSON string. Callers can therefore compare the result without null checks.
/// </summary>
internal static string Text(JsonElement item,string key)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString()??"":"";
/// <summary>
/// Every name here must carry an operation_id and is deduplicated and cached in _operations. That
/// includes read-style tools such as pes_get_workbook_data and the layout getters. The same test
/// sets readOnlyHint false for the tools built by the agent.
/// </summary>
internal static bool IsMutation(string name)=>name is"pes_request_ui_control" or"pes_release_ui_control" or"pes_request_decision" or"pes_move_shape_group" or"pes_report_decision_result" or"pes_execute_ui_actions" or"pes_connect_pipe_pairs"or"pes_paste_workbook_tsv"or"pes_begin_control"or"pes_paste_hmb_tsv"or"pes_end_control"or"pes_place_shape"or"pes_move_shapes"or"pes_place_shapes"or"pes_delete_items"or"pes_pair_opcs"or"pes_reconnect_anchors"or"pes_get_workbook_data"or"pes_move_shape"or"pes_prepare_flowsheet_workspace"or"pes_get_hmb_paste_layout"or"pes_get_workbook_paste_layout";
/// <summary>
/// Builds the catalog fresh on each call. tools/list sends it to the client, and CallAsync matches
/// tool names against it.
/// </summary>
internal static object[] ToolDefinitions(){
// Every property becomes required and no extra properties are allowed, so clients must send each
// listed field, and nullable ones like tag must still be present.
object schema(Dictionary<string,object>t)=>new{type="object",properties=t,required=t.Keys.ToArray(),additionalProperties=false};
// Read-only tools are also marked idempotent and non-destructive, while every other tool is marked
// destructive. No tool is marked as open-world.
object tool(string name,string desc,object input,bool read)=>new{name,description=desc,inputSchema=input,annotations=new{readOnlyHint=read,destructiveHint=!read,idempotentHint=read,openWorldHint=false}};
// The shape, x and y fields are non-negative numbers in Flowsheet units, and tag may be null but
// is still required by schema.
var shape=new Dictionary<string,object>{["shape"]=new{type="string"},["x"]=new{type="number",minimum=0},["y"]=new{type="number",minimum=0},["tag"]=new{type=new[]{"string","null"}}};
// This copy keeps the shared shape dictionary free of the context and operation fields, because
// pes_place_shapes reuses that dictionary as its per-item schema.
var placementArguments=new Dictionary<string,object>(shape){["context_id"]=new{type="string"},["operation_id"]=new{type="string",minLength=8,maxLength=80}};
// Adds a required type property limited to the one given value, so each UI action schema only
// accepts its own kind. It changes the dictionary passed in.
object variant(string type,Dictionary<string,object>fields){fields["type"]=new{type="string",@enum=new[]{type}};return schema(fields);}
// The native placement tools are defined directly here. The remaining tools come from the agent's
// definitions and the UI, decision and control tools added below.
var tools=new List<object>{
tool("pes_get_context","Start/refresh live document context, placement state, catalog and guide. Invalidates older pipe/HMB/workbook snapshots. Keep returned context_id for subsequent calls. Do NOT call between any workbook layout and paste. Call after file/sheet changes or stale_context.",schema(new()),true),
tool("pes_get_help","Read detailed PES usage. API tool names in guide map to pes_ prefixed MCP tools. Only tools/list capabilities are available.",schema(new(){["topic"]=new{type="string"}}),true),
tool("pes_place_shape","place_shape/place_shapes create shapes through the shared native palette creation path without mouse input. Use catalog codes and outer-grid top-left Flowsheet DIPs. Offscreen placement is supported inside the canvas. Plan equipment and pipe corridors, and use prepare_flowsheet_workspace to expand the canvas when needed. Existing snap, overlap checks, defaults, user symbols, port/obstacle registration and workbook/3D updates are retained. Each shape is checked after layout and tag updates. Inspect status, created_id, created and tag_status. A tag failure does not mean creation failed. Stop after creation_failed/creation_not_verified and inspect partial changes; never duplicate blindly. Earlier successful items remain. Shape moves still use their existing movement tools. Prefer pes_place_shapes for a PFD. Reuse identical operation_id/arguments on transport retry.",schema(placementArguments),false),
tool("pes_place_shapes","place_shape/place_shapes create shapes through the shared native palette creation path without mouse input. Use catalog codes and outer-grid top-left Flowsheet DIPs. Offscreen placement is supported inside the canvas. Plan equipment and pipe corridors, and use prepare_flowsheet_workspace to expand the canvas when needed. Existing snap, overlap checks, defaults, user symbols, port/obstacle registration and workbook/3D updates are retained. Each shape is checked after layout and tag updates. Inspect status, created_id, created and tag_status. A tag failure does not mean creation failed. Stop after creation_failed/creation_not_verified and inspect partial changes; never duplicate blindly. Earlier successful items remain. Shape moves still use their existing movement tools. Place 1..100 shapes sequentially, then return results and live state once. Reuse identical operation_id/arguments on transport retry.",schema(new(){["context_id"]=new{type="string"},["operation_id"]=new{type="string",minLength=8,maxLength=80},["shapes"]=new{type="array",minItems=1,maxItems=100,items=schema(shape)}}),false),
};
// Each agent definition is converted into an MCP tool and given the pes_ prefix.
foreach(var item in new[]{PesComputerUseAgent.BuildWorkspaceTool(),PesComputerUseAgent.BuildPipeStateTool(),PesComputerUseAgent.BuildPipePairsTool(),PesComputerUseAgent.BuildOpcStateTool(),PesComputerUseAgent.BuildOpcPairTool(),PesComputerUseAgent.BuildDeleteItemsTool(),PesComputerUseAgent.BuildReconnectAnchorsTool(),PesComputerUseAgent.BuildObstacleTool(),PesComputerUseAgent.BuildMoveShapeTool(),PesComputerUseAgent.BuildMoveShapesTool(),PesComputerUseAgent.BuildMoveShapeGroupTool(),PesComputerUseAgent.BuildHmbLayoutTool(),PesComputerUseAgent.BuildHmbPasteTool(),PesComputerUseAgent.BuildWorkbookLayoutTool(),PesComputerUseAgent.BuildWorkbookPasteTool(),PesComputerUseAgent.BuildWorkbookReadTool(),PesComputerUseAgent.BuildRunStatusTool()}){
// The agent's parameters object becomes the input schema, and context_id is added as a required
// property. The added nodes change only this serialized copy, not the agent's own objects.
var node=JsonSerializer.SerializeToNode(item)!.AsObject();var name="pes_"+node["name"]!.GetValue<string>();var input=node["parameters"]!.AsObject();input["properties"]!.AsObject()["context_id"]=JsonSerializer.SerializeToNode(new{type="string"});input["required"]!.AsArray().Add("context_id");
// Mutating tools also get a required operation_id with the same 8 to 80 length bounds that
// CallAsync enforces.
if(IsMutation(name)){input["properties"]!.AsObject()["operation_id"]=JsonSerializer.SerializeToNode(new{type="string",minLength=8,maxLength=80});input["required"]!.AsArray().Add("operation_id");}
// The pipe-state and pipe-connect tools share one replacement description, and the workspace tool
// gets its own. Every other tool keeps the agent's description.
var mutationNote=name is"pes_get_pipe_connection_state"or"pes_connect_pipe_pairs"?"Connect existing equipment on the active sheet by item/port IDs from fresh get_pipe_connection_state. connect_pipe_pairs invokes the native Ellip-to-Ellip creation and A* routing pipeline directly, with no physical mouse input, hover, viewport movement or zoom requirement. Offscreen endpoints are supported inside the routing grid. One pipe per port; no self connections, OPC-to-OPC links, pipe splitting or automatic branches. For off-page work read offpage help BEFORE editing: create all upstream equipment-to-Sender OPC pipes first, call get_opc_state once then pair_opcs with a pairs array (1..100 pairs), switch to the Receiver sheet, refresh context/state, and connect Receiver OPC-to-downstream equipment. Sender uses elli01 as the destination; Receiver uses elli02 as the source. Receiver creation requires the paired Sender master pipe. The native pipeline creates the continuation segment and updates the master logical endpoint; never create a separate physical pipe for it. Infer direction from the PFD; do not guess Shell/Tube allocation. Each pair is verified before continuing. Already-connected pairs are checked and returned without duplication. Stop at first failure; earlier successes remain. An unverified new pipe is rolled back. rollback_failed means cleanup is uncertain; stop and inspect. connected_update_failed means the pipe was verified but a later UI/calculation update failed; keep it and stop, never recreate it blindly. For route_not_found inspect get_routing_obstacles and adjust placement. No HMB values are applied; current fluid mode and native defaults are retained."
:name=="pes_prepare_flowsheet_workspace"?"Expand the canvas and/or adjust the inspection view using existing PES settings/zoom paths. Use current workspace.state_id. Native shape placement and pipe connection support offscreen endpoints; view fitting is not required for these operations. Plan enough room for equipment and pipe corridors. Canvas only expands; shape coordinates must remain inside it. Refresh port state after a workspace change.":node["description"]!.GetValue<string>();
// The input is deep-cloned so that the returned catalog does not share nodes with the serialized
// agent object.
tools.Add(tool(name,mutationNote+" Keep context_id. For retries reuse the SAME operation_id and arguments. Inspect returned status; do not assume completion.",input.DeepClone(),!IsMutation(name)));
}
// Drag paths and pointer coordinates are whole, non-negative PNG pixels, unlike the numeric
// Flowsheet units used for placement.
var point=schema(new(){["x"]=new{type="integer",minimum=0},["y"]=new{type="integer",minimum=0}});object coordinate=new{type="integer",minimum=0};var actions=new List<object>();
// Because schema marks every field required, a click must carry x, y, button and type, and a
// scroll must carry both scroll deltas even when one is zero.
foreach(var kind in new[]{"click","double_click","move","scroll"}){var fields=new Dictionary<string,object>{["x"]=coordinate,["y"]=coordinate};if(kind is"click"or"double_click")fields["button"]=new{type="string",@enum=new[]{"left","right","middle"}};if(kind=="scroll"){fields["scroll_x"]=new{type="integer"};fields["scroll_y"]=new{type="integer"};}actions.Add(variant(kind,fields));}
// A keypress takes 1 to 5 keys, typed text is limited to 4000 characters, a drag path has 2 to 200
// points, and wait takes no fields besides type.
actions.Add(variant("keypress",new(){["keys"]=new{type="array",minItems=1,maxItems=5,items=new{type="string"}}}));actions.Add(variant("type",new(){["text"]=new{type="string",maxLength=4000}}));actions.Add(variant("drag",new(){["path"]=new{type="array",minItems=2,maxItems=200,items=point}}));actions.Add(variant("wait",new()));
// This tool is marked read-only, so it carries no operation_id and is not replayed.
tools.Add(tool("pes_get_ui_screenshot","Requires granted pes_request_ui_control approval. Activate PES or its modal dialog and return PNG plus screen_id. Captures the PES MONITOR, so other visible windows on that monitor are included. Coordinates for UI actions are PNG pixels, NOT Flowsheet DIPs. Use when structured tools cannot perform the task. Does not reset HMB layouts.",schema(new()),true));
// Each action item must match one of the variants above, through oneOf.
tools.Add(tool("pes_execute_ui_actions","Requires granted desktop approval. Execute 1..20 UI actions through existing PES input path. Requires latest screen_id (2-minute validity) and unique operation_id. Coordinates are returned PNG pixels. Use short batches; opening/closing a dialog changes focus and stops the batch; inspect remaining_actions and new PNG before continuing. Return new PNG for inspection. Input delivery does NOT verify stored values: read the resulting UI. On errors inspect before retry; identical transport retries MUST reuse operation_id and arguments. PES windows only. Specialized state IDs must be refreshed after UI actions.",schema(new(){["screen_id"]=new{type="string"},["operation_id"]=new{type="string",minLength=8,maxLength=80},["actions"]=new{type="array",minItems=1,maxItems=20,items=new{oneOf=actions.ToArray()}}}),false));
// Approval is a mutation, so repeating an operation_id returns the first pending answer instead of
// asking again.
tools.Add(tool("pes_request_ui_control","Request explicit approval in PES for a short desktop UI phase. Returns pending immediately; poll pes_get_ui_control_status every 5-10 seconds. Never send screenshots/input before granted. Do not repeat after declined. User can keep working in other apps while pending. Release immediately when the UI phase ends; desktop permission expires after the user-configured duration. Read lease_seconds and remaining_seconds from the response.",schema(new(){["reason"]=new{type="string",minLength=1,maxLength=500},["operation_id"]=new{type="string",minLength=8,maxLength=80}}),false));
// An empty schema means clients send only control_id, which the loop below adds.
tools.Add(tool("pes_get_ui_control_status","Read the user's UI permission decision without acquiring desktop input. Poll only while pending, every 5-10 seconds; stop polling when granted/declined/expired.",schema(new(){}),true));
tools.Add(tool("pes_release_ui_control","Immediately return desktop mouse/keyboard to the user after a UI phase. Keeps the PES-only task lock and control_id. Invalidates screen_id. Also cancels a pending request. Always call before analysis/native work or final end_control.",schema(new(){["operation_id"]=new{type="string",minLength=8,maxLength=80}}),false));
// The options items are nested objects, and each requires an id matching the letters, digits,
// hyphen and underscore pattern, a label and a value.
tools.Add(tool("pes_request_decision","Ask a business choice in a PES popup with a fixed AI recommendation and reason. Only for choices within the user's requested work; never use this to grant desktop permission or authorize unrelated/destructive actions. Supply explicit values and units. Returns pending immediately. Poll pes_get_decision_status every 5-10 seconds; do not repeat the request. User Confirm applies their choice, Use AI Recommendation accepts your recommendation, and no response after 5 minutes selects the displayed recommendation. Closing the popup keeps the timer running. This records a choice only, not an edit. Keep the task alive while polling, then apply the returned selection using existing tools, verify it, and report the result. Release desktop input before asking. Only one question at a time.",schema(new(){["target"]=new{type="string",minLength=1,maxLength=200},["question"]=new{type="string",minLength=1,maxLength=2000},["options"]=new{type="array",minItems=2,maxItems=6,items=schema(new(){["id"]=new{type="string",minLength=1,maxLength=40,pattern="^[A-Za-z0-9_-]+$"},["label"]=new{type="string",minLength=1,maxLength=300},["value"]=new{type="string",minLength=1,maxLength=1000}})},["recommended_option_id"]=new{type="string",minLength=1,maxLength=40},["recommendation_reason"]=new{type="string",minLength=1,maxLength=1500},["allow_custom"]=new{type="boolean"},["custom_label"]=new{type="string",maxLength=200},["operation_id"]=new{type="string",minLength=8,maxLength=80}}),false));
// request_id is a plain string here, and the schema sets no length bounds on it.
tools.Add(tool("pes_get_decision_status","Read a business question's actual answer. Poll only while decision_pending, every 5-10 seconds. answer_source distinguishes user_confirmed, user_recommendation and timeout_recommendation. A selected answer is not an applied edit. Never treat timeout as user consent. Use the current task's request_id.",schema(new(){["request_id"]=new{type="string"}}),true));
tools.Add(tool("pes_report_decision_result","Record the actual application outcome of an answered business question. First execute existing tools and verify the result. This tool only records your report; it does not edit or independently verify model data. Include target, actual value/units and verification evidence in details. Report partial changes as failed with details. Use not_applied if no edit was made. Report once before ending the task; reuse the same operation_id on transport retry.",schema(new(){["request_id"]=new{type="string"},["outcome"]=new{type="string",@enum=new[]{"applied","failed","not_applied"}},["details"]=new{type="string",minLength=1,maxLength=2000},["operation_id"]=new{type="string",minLength=8,maxLength=80}}),false));
// Every tool listed so far except pes_get_help gets a required control_id and the task-lifetime
// note. Entries are replaced with JSON nodes, which still serialize the same for tools/list and
// the name check.
for(int i=0;i<tools.Count;i++){var node=JsonSerializer.SerializeToNode(tools[i])!.AsObject();if(node["name"]!.GetValue<string>()=="pes_get_help")continue;var input=node["inputSchema"]!.AsObject();input["properties"]!.AsObject()["control_id"]=JsonSerializer.SerializeToNode(new{type="string"});input["required"]!.AsArray().Add("control_id");node["description"]=node["description"]!.GetValue<string>()+" Requires active control_id from pes_begin_control. Keep control until the whole user task finishes; call pes_end_control before your final chat reply or a question in chat. For an in-PES business choice use pes_request_decision and keep this task active.";tools[i]=node;}
// The begin tool is inserted only after the loop, so it is the one tool that neither requires
// control_id nor gets the task note. It is also placed first in the list.
tools.Insert(0,tool("pes_begin_control","Begin ONE user-requested PES task. Lock user input to PES only; other applications remain usable. This does NOT authorize desktop mouse/keyboard control. Use pes_request_ui_control and wait for user approval before screenshots/UI actions. Call once before live PES tools. Return control_id. Do not call between steps. MUST call pes_end_control before a final reply or question in chat. In-PES pes_request_decision questions keep the task active. Reuse the SAME operation_id on transport retry. Never auto-restart after cancellation/timeout. Only begin a new task for a new user request.",schema(new(){["operation_id"]=new{type="string",minLength=8,maxLength=80}}),false));
// End control is added after the loop and declares control_id itself, so it is required only once
// and the shared note is not appended.
tools.Add(tool("pes_end_control","Finish the current user task, close pending permission prompts and release both PES-only and desktop input control. ALWAYS call before final reply or asking a question in chat, including when blocked or giving a partial result. Does not undo changes or disconnect. Requires current control_id; reuse the same operation_id for transport retries.",schema(new(){["control_id"]=new{type="string"},["operation_id"]=new{type="string",minLength=8,maxLength=80}}),false));
// The array mixes anonymous objects and JSON nodes, and both serialize to the same tool shape.
return tools.ToArray();}
}
