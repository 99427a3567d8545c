using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ixlaren
{
    public partial class ManualDialog : Window
    {
        private const string MaxFailsText = "5번 틀리면 암호가 저절로 새로 바뀝니다";
        /// <summary>
        /// Runs InitializeComponent first because VerText and Body are elements assigned during
        /// that call, and Build appends to Body. Build is called once here, and each call appends
        /// its content again.
        /// </summary>
        public ManualDialog()
        {
            InitializeComponent();
            // The version gets a lowercase "v" in front, so a version string of 1.5.11 shows as
            // v1.5.11.
            VerText.Text = "v" + AppInfo.Version;
            Build();
            // A left-button press on the window starts a drag that moves the whole window.
            // DragMove throws InvalidOperationException when the left button is no longer down by
            // the time it runs, so any exception is swallowed and the press is simply ignored.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>
        /// Fills Body from top to bottom in call order. Section, Para, Row and Warn each append
        /// exactly one element, so the order of calls here is the order on screen, and moving a
        /// call moves its text. Section reads the current child count of Body to pick its top
        /// margin, so the first heading sits flush at the top and every later heading gets a gap.
        /// </summary>
        private void Build()
        {
            Section("이 프로그램은");
            Para("6자리 번호와 암호로 다른 PC에 연결하는 원격제어 프로그램입니다. 같은 집 · 사무실 안은 물론 밖에서도 연결됩니다.");

            Section("이 PC에 연결하게 하려면");
            Para("1. 리모를 켜 둡니다. 내 번호와 접속 암호가 나옵니다.");
            Para("2. 연결할 사람에게 번호와 암호를 알려 줍니다.");
            Para("3. 연결되면 위에 '연결됨' 카드가 나타납니다. [연결 끊기]로 언제든 끊을 수 있습니다.");

            Section("다른 PC에 연결하려면");
            Para("상대 PC에 보이는 번호와 암호를 넣고 [연결하기]를 누릅니다. 연결되면 상대 화면이 새 창으로 열립니다. 창을 닫거나 [연결 끊기]를 누르면 끊깁니다.");
            Row("조작", "화면 창 안에서 마우스·키보드를 쓰면 상대 PC가 움직입니다. [조작]을 누르거나 Ctrl+Alt+C를 누르면 보기만 하고, 다시 누르면 조작합니다. 보기만으로 바꾸면 게임 모드도 꺼집니다");
            Row("키보드", "리모 화면 창이 맨 앞에 있으면 윈도우 키 · Alt+Tab · 한/영까지 모두 상대 PC로 갑니다. 내 PC로 돌아오려면 마우스로 다른 창을 누르세요");
            Row("전체 화면", "[전체 화면] 또는 Ctrl+Alt+Enter. 위쪽 가운데의 작은 손잡이를 누르면(또는 맨 위에서 잠깐 멈췄다가 한 번 더 위로 밀면) [도구 ▾] · [전체 화면 끝내기] · [연결 끊기]가 나옵니다. 손잡이가 상대 화면의 탭 등을 가리면 옆으로 끌어서 옮기세요. [도구 ▾]를 누르면 파일 · 게임 모드 · 고화질 · 소리 · 조작 · 단축키 · 화면 고르기 버튼이 작게 나옵니다. 보기만일 때는 Esc로도 끝냅니다");
            Row("고화질", "직접 연결되면 영상(H.264)으로 보냅니다. 초당 장수는 보는 PC 모니터에 맞춥니다 (60Hz면 60장, 144Hz면 144장까지. 상대 모니터가 더 느리면 그쪽에 맞춤). 압축 · 풀기 모두 그래픽카드를 먼저 쓰고, 안 되면 Windows 기본(CPU)으로 합니다. 인터넷이 느리면 [고화질 끄기]로 보통 화질(바뀐 부분만 JPEG)로 바꿉니다");
            Row("중계 중 고화질", "[단축키 전송 ▾] → [중계 중에도 고화질]을 켜 두면 중계로 이어질 때도 영상으로 봅니다 (초당 15장 · 최대 3Mbps · 소리는 쉼). 끄면 중계 중에는 보통 화질입니다");
            Row("끊으면 잠그기", "[단축키 전송 ▾] → [연결을 끊으면 상대 PC 잠그기]를 켜 두면 연결이 끝날 때 상대 PC를 잠급니다 (Win+L과 같음, 처음에는 꺼짐). 상대 리모 업데이트 · PC 다시 시작 때는 잠그지 않습니다");
            Row("소리", "고화질일 때 상대 PC에서 나는 소리가 들립니다. [소리 ▾]에서 고릅니다 — 자동(같은 공유기 안은 원음, 밖에서 연결하면 1/4로 줄임) · 원음 · 압축 · 끄기. 압축해도 지연은 거의 같고 소리가 조금 거칠어집니다");
            Row("게임 모드", "[게임 모드] 또는 Ctrl+Alt+G. 마우스를 화면 창 안에 가두고 움직인 양만 보내서 게임의 시점 돌리기가 됩니다. 다른 창으로 넘어가면 저절로 꺼집니다");
            Row("상대 커서", "상대 PC의 커서 모양(화살표 · I자 · 손가락 등)을 그대로 보여 줍니다. 상대 PC에서 커서가 숨겨지면(게임 화면 등) 같이 숨깁니다");
            Row("단축키 전송", "[단축키 전송 ▾]에서 고르면 상대 PC에서 그 키를 누릅니다 — Ctrl+Alt+Del · 잠그기(Win+L) · 작업 관리자 · 시작 메뉴 · 바탕 화면 보기 · 탐색기 · 실행 · Alt+Tab · Alt+F4 · 화면 캡처 · 한/영 · PC 다시 시작. 이 PC가 가로채는 키를 보낼 때 씁니다. Ctrl+Alt+Del은 상대가 설치판 + 서비스일 때만 됩니다");
            Row("PC 다시 시작", "[단축키 전송 ▾] → [PC 다시 시작]. 상대 PC가 다시 켜지면 저절로 다시 연결합니다 (최대 4분). 주소록 · 계정으로 연결했고 상대가 설치판 + 서비스일 때만 다시 연결됩니다");
            Row("상대 리모 업데이트", "[단축키 전송 ▾] → [상대 리모 업데이트]. 상대 PC의 리모를 새 버전으로 바꾸고 저절로 다시 연결합니다 (최대 3분). 이 PC의 리모도 새 버전이 있으면 연결을 끝낼 때 같이 바꿉니다. 상대 리모가 1.3.9 이상일 때 됩니다. 상대가 설치판이고 4자리 암호로 연결했으면 암호가 바뀌어 다시 연결되지 않습니다");
            Row("화면 1 · 화면 2", "상대 PC 모니터가 여럿이면 위 띠에서 볼 모니터를 고릅니다");
            Row("파일 보내기", "[파일 ▾] → [상대 PC로 보내기]를 누르면 보낼 파일을 고르고(더하기 · 끌어다 놓기) 상대 PC에 놓을 곳을 정합니다 — 바탕 화면 · 다운로드 · 문서 · 직접 정하기(예: D:\\자료). 화면 창에 파일을 바로 끌어다 놓으면 상대 PC의 바탕 화면으로 갑니다. 진행 상자에 진행률 · 속도 · 남은 시간이 나오고, 받은 쪽에는 [폴더 열기]가 나옵니다. 공유하는 쪽도 '연결됨' 카드의 [파일 보내기]로 보낼 수 있습니다. 폴더는 보낼 수 없습니다");
            Row("파일 가져오기", "[파일 ▾] → [상대 PC에서 가져오기]. 상대 PC의 폴더(바탕 화면 · 다운로드 · 문서 · 드라이브)를 눌러 들어가고, 가져올 파일을 눌러 고른 뒤(여러 폴더에서 여러 개) 이 PC에 놓을 곳을 정해 [가져오기]. 폴더째로는 못 가져옵니다. 상대 리모가 1.5.0 이상일 때 됩니다");
            Row("전송 멈추기", "진행 상자의 [일시정지] · [계속] · [취소] · [모두 취소]. 보내는 쪽 · 받는 쪽 어디서든 됩니다. 취소하면 받던 조각만 지우고 원래 있던 파일은 그대로 둡니다");
            Row("같은 이름", "놓을 곳에 같은 이름이 있으면 [이름 바꿔 보내기] · [덮어쓰기] · [건너뛰기] 중에 고릅니다. 덮어쓰기는 다 받은 뒤에 바뀌어서, 중간에 끊겨도 원래 파일은 그대로입니다");
            Row("복사 · 붙여넣기", "한쪽에서 글이나 그림(캡처 등)을 복사하면 다른 쪽 클립보드에도 들어갑니다. 그림은 양쪽 리모가 1.5.0 이상일 때 됩니다. 파일은 [파일 ▾]로 보내세요");
            Row("화면 위 숫자", "초당 받은 화면 수 · 받는 속도(Mbps) · 핑(신호가 오가는 시간, 낮을수록 빠름) · 화질. 숫자에 마우스를 올리면 자세한 기록(보낸 장 수 · 목표 속도 · 끊김 · 복구 · 풀기 시간)이 나옵니다. 화면이 바뀌지 않으면 0장/초가 정상입니다");

            Section("주소록 · 열쇠");
            Row("저장하기", "번호 · 암호로 한 번 연결한 뒤 화면 창의 [주소록에 저장]을 누르고 이름과 주소록 PIN(숫자 6자리)을 넣습니다. 상대 PC의 번호는 그때부터 고정됩니다");
            Row("연결하기", "주소록의 [연결]을 누르고 PIN을 넣으면 상대 번호 · 암호 없이 연결됩니다. PIN은 리모를 끌 때까지 다시 묻지 않습니다. 이미 연결 중이면 새 창으로 하나 더 열어 여러 PC를 동시에 봅니다");
            Row("PIN", "어디에도 저장하지 않습니다. USB를 잃어버려도 PIN을 모르면 연결되지 않고, 상대 PC가 틀린 횟수를 세어 5번마다 10분 잠그고 20번이면 막습니다");
            Row("열쇠 지우기", "받는 쪽 리모의 '이 PC' 카드에 저장한 PC 목록이 나옵니다. [지우기]를 누르면 그 PC는 더 이상 주소록으로 연결할 수 없고, 지금 그 열쇠로 연결해 있으면 끊습니다. 연결하는 쪽 주소록에는 빨간 '열쇠를 지움'과 [지우기]가 나타납니다");
            Row("주소록 정리", "항목을 오른쪽 클릭 → [이름 바꾸기] · [지우기]. 쓸 수 없게 된 항목은 바로 [지우기] 버튼이 보입니다. 이름은 화면 창 왼쪽 위와 창 제목에도 나옵니다");
            Row("켜기 (Wake-on-LAN)", "1.5.0 이상으로 한 번 연결한 PC는 주소록 · 최근 연결 · 계정 PC 목록에서 오른쪽 클릭 → [켜기]로 꺼진 PC를 켤 수 있습니다. 같은 공유기 안이면 바로 됩니다. 밖(다른 인터넷)에서 켜려면 [밖에서 켜기 주소]에 그 PC가 있는 곳의 공유기 주소:포트(예: myhome.iptime.org:9)를 넣습니다");
            Row("켜기 준비 (PC)", "켜질 PC에서 한 번만: ① 바이오스(UEFI)에서 'Wake on LAN' 또는 'Power On by PCI-E'를 켬 ② 장치 관리자 > 네트워크 어댑터 > 유선 랜카드 > 속성 > [전원 관리]에서 '매직 패킷으로만 깨우기' 켬, [고급]에서 'Wake on Magic Packet' 사용 ③ 제어판 > 전원 옵션 > 전원 단추 작업에서 '빠른 시작 켜기'를 끔. 유선 랜에서 잘 되고 Wi-Fi는 대부분 안 됩니다");
            Row("켜기 준비 (공유기)", "밖에서 켤 때만: 공유기 설정에서 UDP 9번 포트를 그 PC(또는 공유기의 WOL 기능)로 넘겨 둡니다(포트 포워딩). ipTIME 등은 공유기 자체에 '원격 PC 켜기(WOL)' 기능이 있어 그걸 써도 됩니다. 공유기가 꺼진 PC를 잊어버리면 안 될 수 있어, 그 PC의 IP를 고정(DHCP 고정 할당)해 두면 좋습니다");
            Row("켜짐 표시", "주소록 · 최근 연결 · 계정 PC 목록 왼쪽 점: 초록 = 그 PC의 리모가 켜져 연결을 기다리는 중, 회색 = PC나 리모가 꺼져 있음. 켜지고 꺼지면 바로 바뀝니다 (상대 리모가 1.5.0 이상일 때. 예전 버전은 10분쯤 늦을 수 있음)");
            Row("꺼진 PC에 연결", "[연결]을 눌렀는데 그 PC가 꺼져 있으면 바로 알려 줍니다. 켜기 정보가 있으면 [켜기]를 눌러 켜고, 켜질 때까지 2분 동안 기다리며 저절로 연결합니다");
            Row("최근 연결", "번호 · 암호로 연결한 번호가 주소록 아래에 남습니다 (Ixlaren_Data 폴더가 있을 때만)");
            Row("전용 리모", "[전용 리모 만들기]로 고른 PC만 들어 있는 exe 파일 하나를 만듭니다. 폴더 없이 그 파일만 들고 다니면 되고, 켜면 넣어 둔 PC 목록만 나옵니다. 지우거나 새로 저장한 것은 그 파일 안에 다시 써 넣습니다. 업데이트해도 안의 주소록은 그대로입니다. PIN은 들어 있지 않습니다");
            Row("저장 위치", "휴대용은 주소록 · 열쇠를 쓰면 리모 옆에 Ixlaren_Data 폴더가 생깁니다. 쓰지 않으면 아무 파일도 만들지 않습니다. 설치판은 설치 폴더의 Ixlaren_Data에 저장합니다");

            Section("내 계정");
            Row("계정 만들기", "주소록 카드의 [내 계정] → 계정 만들기. 아이디(영문 소문자 · 숫자 4~20자)와 암호(8자 이상)만 정합니다. 암호는 서버로 보내지 않습니다");
            Row("PC 등록", "받을 PC의 리모에서 [내 계정에 등록] → 로그인 → 이 PC 이름 정하기. 그 PC의 번호가 고정되고 계정 PC 목록에 들어갑니다. 이름은 목록을 오른쪽 클릭 → [이름 바꾸기]로 바꿉니다");
            Row("어디서나 연결", "아무 PC에서 리모를 켜고 [내 계정]으로 로그인하면 등록한 PC 목록이 나옵니다. [연결]만 누르면 됩니다. [로그인 유지]를 켜 두면 리모를 다시 켜도 로그인돼 있습니다 (암호는 이 Windows 사용자만 풀 수 있게 저장, 로그아웃하면 지움)");
            Row("바꾸기 · 지우기", "로그인한 뒤 [아이디 ▾] → 아이디 · 암호 바꾸기 / 로그아웃 / 계정 지우기. 바꿔도 등록한 PC들은 그대로 연결됩니다");
            Row("암호를 잊었을 때", "등록한 PC의 리모에서 [보기] → Windows 확인(Windows Hello 또는 Windows 암호)을 거치면 아이디 · 암호가 나옵니다");
            Row("등록 풀기", "그 PC의 리모에서 [등록 풀기]. 계정으로는 더 이상 연결할 수 없고, 지금 그 계정으로 연결해 있으면 끊고 연결한 쪽에 알립니다. 계정 목록에서도 빠집니다");
            Row("원격 중 가리기", "다른 PC가 연결해 있는 동안에는 이 PC 창의 번호 · 암호 · 계정 정보를 움직이는 점으로 가리고, [보기]도 막습니다");
            Warn("※ 계정 암호를 잊고 등록한 PC도 없으면 찾을 방법이 없습니다. 5번 틀리면 10분 동안 잠깁니다.");

            Section("설치판 · 휴대용");
            Row("설치판", "원격으로 연결받는 PC에 씁니다. Ixlaren_setup.exe로 설치하면 C:\\Program Files\\Rimo에 들어가고, 설치할 때 '로그인하면 … 알림 영역에 두기'를 고르면(처음부터 골라져 있음) Windows에 로그인할 때마다 리모 서비스가 리모를 관리자 권한으로 켜서 알림 영역에서 연결을 기다립니다 (확인 창 없음)");
            Row("보안 화면", "설치판은 Windows 서비스 'IxlarenService'를 함께 등록합니다. 그러면 관리자 확인 창 · 잠금 화면(Win+L)이 떠도 원격으로 보고 누르거나 입력할 수 있고, PC를 켠 직후 아무도 로그인하지 않은 로그인 화면에도 연결됩니다(주소록 · 계정으로, 번호가 고정된 PC). 로그인하면 사용자의 리모가 이어받으며 잠깐 끊겼다가 저절로 다시 연결됩니다. Ctrl+Alt+Del을 보내도록 Windows 정책(SoftwareSASGeneration)을 켭니다(이미 정해져 있으면 그대로). 그동안은 보통 화질로 보이고, 사라지면 고화질로 돌아옵니다. 서비스는 화면을 찍고 조작을 넣는 일만 하고 연결은 하지 않습니다");
            Row("휴대용", "Ixlaren.exe 하나만 들고 다니며 다른 PC에 연결할 때 씁니다. 설치하지 않습니다");
            Row("하나만 켜짐", "이미 켜진 리모를 또 켜면 새로 켜지지 않고 켜져 있던 리모 창이 나옵니다");
            Row("업데이트", "설치판은 새 설치 파일을 받아 조용히 다시 설치하고, 휴대용은 exe를 바꿉니다");
            Row("지우기", "Windows 설정 > 앱 > 설치된 앱 > 리모 > 제거. 자동 실행 작업과 Ixlaren_Data(주소록 · 열쇠 · 계정 등록)도 함께 지웁니다");

            Section("창 닫기 · 트레이");
            Row("X 누르기", "리모가 끝나지 않고 알림 영역(시계 옆)으로 들어가 계속 연결을 기다립니다. 아이콘을 누르면 다시 열립니다");
            Row("끝내기", "알림 영역의 리모 아이콘 오른쪽 클릭 → [리모 끝내기]");
            Row("연결되면", "양쪽 리모 창이 알림 영역으로 들어가고, 작업 표시줄에는 화면 창만 남습니다. 연결을 끊으면 다시 나옵니다");

            Section("연결하는 순서");
            Row("1단계 · 직접", "내부망 · IPv6 · 구멍 뚫기 · 공유기 포트(UPnP · NAT-PMP)");
            Row("2단계 · 강화", "한쪽이 대칭형 NAT(휴대폰 핫스팟 등)일 때 포트를 여러 개 열어 길을 찾음");
            Row("3단계 · 돌아가는 길", "직접 연결이 안 되는 네트워크(회사 · 학교 방화벽, 휴대폰 데이터 등)에서는 Cloudflare를 거쳐 밖으로 돌아가는 길로 저절로 이어 줍니다. 받는 PC가 처음 한 번만 준비 파일(약 50MB)을 받아 Ixlaren_Data에 둡니다. 조금 느릴 수 있고, 보기 창 위쪽에 주황색 [돌아가는 중]이 보입니다. 두 PC 모두 리모 1.5.11 이상이어야 합니다");

            Section("암호");
            Row("새 암호", "누르면 암호가 바뀝니다. 이미 연결된 PC는 그대로입니다");
            // The failed-password value comes from the MaxFailsText constant and is passed through
            // Row like every other value string, so it is wrapped and run through KeepWords in the
            // same way.
            Row("틀린 암호", MaxFailsText);
            // Para is used for text with no label, so this sentence spans the full width instead
            // of the value column of a Row.
            Para("암호는 상대에게 그대로 보내지 않고, 맞는지 확인할 수 있는 값만 보냅니다. 연결된 뒤 화면 · 입력은 매 연결마다 새로 만든 키로 모두 암호화됩니다 (AES-256).");

            Section("자동으로 하는 일");
            Row("화질 조절", "연결할 때 잠깐 인터넷 속도를 재서 화질 목표를 정하고, 쓰는 동안 잃음 · 풀기 느림 · 핑이 늘어나는 것을 보고 미리 화질을 낮췄다가 괜찮아지면 다시 올립니다. 밖으로 돌아가는 길에서도 고화질 · 소리를 그대로 씁니다");
            Row("포인터 숨기기", "연결된 동안 공유하는 PC의 Windows '입력하는 동안 포인터 숨기기'를 잠깐 끕니다 (원격으로 타자를 치면 커서가 사라지고 다시 안 나오는 문제 때문). 연결이 끝나면 원래대로 되돌리고, 설정에 저장하지 않습니다");
            Row("다시 연결", "연결이 끊기면 3번까지 저절로 다시 연결합니다. 상대 PC를 그 앞에서 끄거나 다시 시작하면 2분까지 기다립니다. 기다리는 동안 아래쪽 [그만 기다리기]로 멈출 수 있습니다");
            Row("길 바꾸기", "밖으로 돌아가는 동안에도 3초마다 직접 길을 다시 찾습니다. 직접 길이 열리면 직접 연결로 돌아오고, 다시 막히면 돌아가는 길로 이어 갑니다");

            Section("업데이트");
            Row("자동 확인", "켤 때마다 새 버전을 확인하고, 있으면 [지금 업데이트]로 바꿉니다. 연결 중에는 묻지 않습니다");
            Row("버전 알약", "머리말 아래 버전(v1.0.0 등)을 누르면 바로 확인합니다");

            Section("주의");
            Warn("※ 처음 켤 때 Windows 방화벽 허용 창이 뜨면 허용해야 연결됩니다.");
            Warn("※ 번호는 리모를 켜 둔 동안 유지되고, 다시 켜면 바뀝니다.");
            Row("관리자 권한", "리모는 늘 관리자 권한으로 켜집니다 (켤 때 관리자 확인 창에서 [예]). 그래서 작업 관리자처럼 관리자 권한으로 열린 창도 조작할 수 있습니다. 설치판의 로그인 자동 실행은 확인 창 없이 켜집니다");
            Warn("※ 휴대용이나 서비스 없이 설치한 PC는 관리자 확인 창(UAC) · 잠금 화면이 원격으로 보이지 않아 그 PC 앞에서 눌러야 합니다. Wi-Fi는 로그인 전에 연결되지 않는 PC가 있어, 그런 PC는 로그인 화면에 연결할 수 없습니다.");
            Warn("※ 번호와 암호를 아는 사람은 이 PC에 연결할 수 있습니다. 믿는 사람에게만 알려 주세요.");

            Section("저작권");
            Para("© 2026 도요소프트. All rights reserved.");
            Para("무료로 사용할 수 있습니다. 저작권자의 허락 없이 수정 · 재배포 · 판매할 수 없습니다.");
            Body.Children.Add(HomepageRow());

            // A one-unit-high border painted with the Line brush separates the manual from the
            // license notices. It has 16 units of space above and 4 below.
            Body.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Line"), Margin = new Thickness(0, 16, 0, 4) });
            // The second argument must match a manifest resource name exactly, because
            // GetManifestResourceStream does an exact match. If no resource has that name, the
            // block still appears, but its expanded text is the "not found" placeholder from
            // ReadResource.
            LicenseBlock("글꼴: Pretendard (Copyright 2021 Kil Hyung-jin) — SIL Open Font License 1.1", "OFL.txt");
            LicenseBlock("아이콘: Lucide (ISC License), 일부는 Feather (MIT License)를 바탕으로 고쳐 씀", "Lucide-LICENSE.txt");
            LicenseBlock("밖으로 돌아가는 길: cloudflared (Copyright Cloudflare, Inc.) — Apache License 2.0. 필요할 때 Cloudflare 배포 파일을 그대로 받아 씀", "Apache-2.0.txt");
        }

        /// <summary>
        /// Appends three elements in this order: a short summary line, a toggle button, and the
        /// full license text, which starts collapsed. The full text is read from the embedded
        /// resource once, when the block is built. Clicking the button only flips visibility and
        /// does not read the resource again.
        /// </summary>
        private void LicenseBlock(string line, string resource)
        {
            Body.Children.Add(new TextBlock
            {
                Text = AppInfo.KeepWords(line), FontSize = 12, Foreground = (Brush)FindResource("Faint"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
            });
            var full = new TextBlock
            {
                Text = ReadResource(resource), FontSize = 11, Foreground = (Brush)FindResource("Faint"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed
            };
            var toggle = SmallButton("전문 보기 ▼");
            // The lambda captures both full and toggle, so each block's button controls only its
            // own text.
            toggle.Click += (s, e) =>
            {
                // show is true whenever the text is not Visible, so the first click expands it and
                // swaps the caption to the fold label. The next click collapses it and restores
                // the caption.
                bool show = full.Visibility != Visibility.Visible;
                full.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                toggle.Content = show ? "전문 접기 ▲" : "전문 보기 ▼";
            };
            // The toggle is added before the text, so the expanded license opens below its button.
            Body.Children.Add(toggle);
            Body.Children.Add(full);
        }

        /// <summary>
        /// Builds one full-width button whose content is a single-cell Grid. The title and the icon
        /// share that cell: the title keeps the default left alignment and the Viewbox is
        /// right-aligned, so the chevron sits at the right edge on the same line.
        /// </summary>
        private Button HomepageRow()
        {
            var grid = new Grid();
            grid.Children.Add(new TextBlock { Text = "홈페이지 dratetia.example", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Ink"), VerticalAlignment = VerticalAlignment.Center });
            // The Viewbox scales the 24×24 canvas down to 20×20. The chevron geometry from
            // resources is drawn in that 24-unit space and shrinks to fit.
            var icon = new Viewbox { Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Right };
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(new System.Windows.Shapes.Path { Data = (Geometry)FindResource("GeoChevronRight"), Stroke = (Brush)FindResource("Accent"), StrokeThickness = 2.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round });
            icon.Child = canvas;
            grid.Children.Add(icon);
            // The RowButton style must exist in the resources, because FindResource throws when a
            // key is missing. Clicking opens the homepage through AppInfo.OpenHomepage.
            var btn = new Button { Content = grid, Style = (Style)FindResource("RowButton"), Margin = new Thickness(0, 4, 0, 0), ToolTip = "브라우저로 홈페이지를 엽니다" };
            btn.Click += (s, e) => AppInfo.OpenHomepage();
            return btn;
        }

        /// <summary>
        /// The SecondaryButton style supplies the look, but the locally set Template takes
        /// precedence over any template the style sets. As a result, every small button uses the
        /// rounded border from MakeSmallTemplate. A new template is built on each call.
        /// </summary>
        private Button SmallButton(string text)
        {
            return new Button
            {
                Content = text, Style = (Style)FindResource("SecondaryButton"), Height = 36, FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0),
                Template = MakeSmallTemplate()
            };
        }

        /// <summary>
        /// Builds the template in code with FrameworkElementFactory: a Border with 12-unit corners
        /// and 14 units of horizontal padding, wrapping a centred ContentPresenter. The Border
        /// background is template-bound to the button's Background, so whatever brush the style or
        /// caller sets is what shows.
        /// </summary>
        private ControlTemplate MakeSmallTemplate()
        {
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new Thickness(14, 0, 14, 0));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            // VerticalAlignmentProperty and HorizontalAlignmentProperty resolve through the
            // Window's inherited FrameworkElement members. They are the same properties a
            // ContentPresenter has, so the values apply to the presenter.
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            // When the button is disabled, the whole button fades to 0.45 opacity. The setter has
            // no TargetName, so it applies to the templated button itself rather than to the inner
            // border.
            var trig = new Trigger { Property = IsEnabledProperty, Value = false };
            trig.Setters.Add(new Setter(OpacityProperty, 0.45));
            t.Triggers.Add(trig);
            return t;
        }

        /// <summary>
        /// Returns the resource text, or one of two placeholder messages: one when no resource has
        /// that name (the stream is null), and one when opening or reading throws. Because it never
        /// throws, a missing license file cannot stop the dialog from opening.
        /// </summary>
        private static string ReadResource(string name)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) return "(라이선스 전문을 찾지 못했습니다)";
                    // StreamReader with an explicit UTF-8 encoding still detects a byte-order mark
                    // by default. Disposing the reader also disposes the stream, and the outer
                    // using disposing it again has no further effect.
                    using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch { return "(라이선스 전문을 읽지 못했습니다)"; }
        }

        /// <summary>
        /// Draws a heading as a horizontal row: a 3×13 accent bar with 8 units of space after it,
        /// then a bold 15-point title.
        /// </summary>
        private void Section(string title)
        {
            // The top margin depends on what is already in Body. The first Section in Build sees a
            // count of 0 and gets a top margin of 0. The second sees the heading and paragraph
            // above it and gets 18. The bottom margin is always 8.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, Body.Children.Count == 0 ? 0 : 18, 0, 8) };
            row.Children.Add(new Border { Width = 3, Height = 13, CornerRadius = new CornerRadius(2), Background = (Brush)FindResource("Accent"), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("Ink") });
            Body.Children.Add(row);
        }

        /// <summary>
        /// Text goes through AppInfo.KeepWords before it is wrapped. The 20-unit line height and
        /// 4-unit bottom margin match Warn, so the two can follow each other without a layout
        /// change.
        /// </summary>
        private void Para(string text)
        {
            Body.Children.Add(new TextBlock
            {
                Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("FieldLabel"), Margin = new Thickness(0, 0, 0, 4)
            });
        }

        /// <summary>
        /// Same layout as Para. The only difference is the Sub brush, which is what sets the ※
        /// warning lines apart from ordinary paragraphs.
        /// </summary>
        private void Warn(string text)
        {
            Body.Children.Add(new TextBlock
            {
                Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Sub"), Margin = new Thickness(0, 0, 0, 4)
            });
        }

        /// <summary>
        /// Lays out a label and its explanation side by side: the label column is fixed at 130
        /// units and the value column takes the remaining width. The label is set as-is with no
        /// wrapping or KeepWords. Only the value is processed and wraps, so a long explanation
        /// grows downward while the label stays on its first line.
        /// </summary>
        private void Row(string label, string value)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Ink") };
            var right = new TextBlock { Text = AppInfo.KeepWords(value), FontSize = 13, LineHeight = 20, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("FieldLabel") };
            // Only the value is moved to column 1. The label needs no call because an element's
            // column defaults to 0.
            Grid.SetColumn(right, 1);
            grid.Children.Add(left);
            grid.Children.Add(right);
            Body.Children.Add(grid);
        }

        /// <summary>
        /// Closes the dialog. The sender/RoutedEventArgs signature matches a button Click handler.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
    }
}
