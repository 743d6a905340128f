/*
 * Turns a diagnostic log event's kind and JSON payload into one short human-readable Korean line,
 * and releases the log's writer on disposal. Four kinds build their text from payload fields. The
 * remaining kinds map to fixed labels; request, response and http entries also get the payload's
 * path appended, and an unlisted kind falls back to a prefix followed by the raw kind.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using WS = System.Windows.Shapes;

namespace OBLELIX;

internal sealed partial class PesComputerUseAgent
{
    private sealed partial class DiagnosticLog : IDisposable
    {
        /// <summary>
        /// Relaxed escaping leaves non-ASCII text, such as Korean string values, unescaped when
        /// Number renders a field. Turning indentation off keeps each rendered value on a single
        /// line.
        /// </summary>
        private static readonly JsonSerializerOptions ReadableLogJson = new()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = false
        };
        /// <summary>
        /// The payload may be null or a non-object. Every field lookup then yields its fallback
        /// text instead of throwing.
        /// </summary>
        private static string DescribeEvent(string kind, JsonNode? safe)
        {
            // Returns the field only when it is a JSON string. A missing field, a number, a JSON
            // null or a non-object payload all give an empty string.
            string Read(string name)
            {
                return safe is JsonObject node && node[name] is JsonValue value && value.TryGetValue<string>(out var text)
                    ? text ?? "" : "";
            }
            // Renders any JSON value as its raw JSON text, so 12.5 stays 12.5 and a string comes
            // back quoted. An absent field, an object or an array gives the placeholder word for
            // an unreported value.
            string Number(string name)
            {
                return safe is JsonObject node && node[name] is JsonValue value
                    ? value.ToJsonString(ReadableLogJson) : "미보고";
            }
            // Progress events show only their text field, with no label, so an event without a
            // string text field yields an empty line.
            if (kind == "progress") return Read("text");
            // Each of the five fields is rendered on its own. For example, input_tokens 1200 with
            // estimated_usd absent prints 1200 for the input count and the placeholder after the
            // dollar sign.
            if (kind == "run_usage_summary")
                return $"이번 작업 합계: 입력 {Number("input_tokens")} tokens, 출력 {Number("output_tokens")} tokens, "
                    + $"추정 비용 ${Number("estimated_usd")}, 미확정 예약 ${Number("unconfirmed_reserve_usd")}, "
                    + $"원화 환산 기준 {Number("display_krw_per_usd")}원/USD";
            if (kind == "cache_verification")
                return $"캐시 읽기 {Number("reads")} tokens / 쓰기 {Number("writes")} tokens (사용량 필드 유무는 data 참조)";
            // The wording marks both counts as characters rather than tokens.
            if (kind == "pipe_transport_size")
                return $"배관 데이터: 원본 {Number("original_chars")}자 → 전송 {Number("sent_chars")}자 (토큰 수 아님)";
            // The path suffix is added only for request, response and http kinds whose path field
            // is a non-empty string. For example, kind http with path /items gives the HTTP label,
            // a middle dot and /items.
            return (kind switch
                {
                    "placement_pipe_state" => "마지막 도형 배치 후 연결점 사전 조회 완료",
                    "placement_pipe_state_unavailable" => "연결점 사전 조회 불가 · 명시적 조회 필요",
                    "placement_state_before_dedup" => "중복 제거 전 현재 도형 상태 원본",
                    "request_usage" => "API 요청별 작업·토큰·비용 명세",
                    "request" => "API 요청",
                    "response" => "API 응답",
                    "http" => "HTTP 통신 결과",
                    "request_error" => "API 요청 실패",
                    "api_error_details" => "API 오류 상세",
                    "progress" => "진행 상황",
                    "run_usage_summary" => "이번 작업 토큰 및 비용 합계",
                    "cache_verification" => "캐시 사용량",
                    "pipe_transport_size" => "배관 데이터 전송 크기",
                    "placement_result" => "도형 생성 결과",
                    "placement_feedback" => "도형 배치 상태 전달",
                    "structured_placement_without_refresh" => "화면 캡처 없이 도형 배치 데이터 전달",
                    "pipe_batch_feedback" => "배관·복구 작업 결과",
                    "pipe_pair_start" => "배관 한 쌍 연결 시작",
                    "pipe_pair_result" => "배관 한 쌍 연결 결과",
                    "pipe_click_sent" => "배관 연결점 클릭 전송",
                    "pipe_mode_cleanup" => "배관 연결 모드 정리",
                    "pipe_action_usage" => "배관 조작 횟수 집계",
                    "pipe_action_limit" => "배관 조작 횟수 한도",
                    "shape_move_result" => "도형 이동 결과",
                    "recovery_error" => "도형·배관 복구 오류",
                    "action_start" => "조작 시작",
                    "action_completed" => "조작 완료",
                    "batch_rejected" => "조작 묶음 실행 거절",
                    "workspace_required" => "작업 공간 확보 필요",
                    "workspace_result" => "작업 공간 조정 결과",
                    "final_batch_review" => "마지막 도형 배치 화면 전달",
                    "final_review" => "최종 화면 확인",
                    "help_result" => "사용법 안내 조회 결과",
                    "help_summary" => "사용법 안내 조회 집계",
                    "hmb_paste_start" => "HMB 붙여넣기 시작",
                    "hmb_paste_result" => "HMB 붙여넣기 결과",
                    "hmb_paste_error" => "HMB 붙여넣기 오류",
                    "hmb_ui_refresh" => "HMB 및 화면 상태 갱신",
                    "token_ablation" => "입력 구성별 토큰 분석",
                    "conversation_created" => "새 대화 생성",
                    "conversation_resume" => "저장된 대화 연결",
                    "conversation_guide_updated" => "대화의 사용 가이드 갱신",
                    "conversation_tool_results" => "도구 실행 결과 대화에 저장",
                    "conversation_context_prune" => "과거 실행 결과 요약 및 정리",
                    "conversation_reasoning_preserved" => "이전 삭제 대기 목록의 추론 항목 보존",
                    "conversation_attachment_reused" => "기존 PDF 재사용 (중복 첨부 생략)",
                    "conversation_attachment_policy" => "이번 요청의 PDF 추가·재사용 집계",
                    "conversation_context_inventory" => "대화 입력 구성 (문자 수·첨부 수)",
                    "conversation_context_delete" => "정리한 과거 대화 항목 삭제",
                    "conversation_count_snapshot" => "토큰 계산용 대화 이력 조회",
                    "conversation_count_item_reference" => "첨부 자료를 기존 항목 참조로 계산",
                    "conversation_locked_rejected" => "대화 잠금으로 요청 거절",
                    "conversation_lock_wait" => "대화 잠금 해제 대기",
                    "conversation_save_error" => "대화 저장 오류",
                    "repeat_image" => "반복 동작 진단 화면 저장",
                    "repeat_image_error" => "반복 동작 진단 화면 저장 실패",
                    "routing_obstacles" => "현재 경로 장애물 조회",
                    "shape_move_input" => "도형 이동 요청 좌표",
                    "shape_move_cancelled" => "도형 이동 취소",
                    "pipe_pair_cancelled" => "배관 연결 취소",
                    "pipe_state_refresh_error" => "배관 연결 상태 갱신 오류",
                    _ => "진단 기록: " + kind,
                }) + (Read("path").Length > 0 && (kind is "request" or "response" or "http") ? " · " + Read("path") : "");
        }

        /// <summary>
        /// Calling Dispose again is harmless because the writer field is cleared in finally. An
        /// IOException while closing is swallowed; other exceptions propagate, but the field is
        /// still cleared.
        /// </summary>
        public void Dispose()
        {
            try { _writer?.Dispose(); } catch (IOException) { }
            finally { _writer = null; }
        }
    }
}
