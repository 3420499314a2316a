-- ZALTENIA 本地库 Data\ZALTENIA.db 的表结构。UpdateDataForm 启动时执行本文件；
-- 旧库里缺少的列按这里补上（ALTER TABLE ADD COLUMN）。
-- 每行都属于一个登录用户 BelongContact（几个账号可以共用一个库）；SetUp 是登录前的安装级设置。
-- 时间一律存为文本 yyyy-MM-dd HH:mm:ss.fff，布尔存 0/1。

-- 记住的账号（登录窗口预填、记住密码、自动登录）
CREATE TABLE IF NOT EXISTS RbUser (
    BelongContact INTEGER,
    Mobile TEXT,
    PasswordMD5 TEXT,
    RbStatus TEXT,
    IsAutoLogin TEXT,
    EntId INTEGER,
    EntName TEXT,
    UserName TEXT,
    EntShortName TEXT,
    LoginTime TEXT
);

-- 每个用户的基础信息：版本号、同步标志和个人设置
CREATE TABLE IF NOT EXISTS APPBaseInfo (
    BelongContact INTEGER,
    Mobile TEXT,
    PasswordMD5 TEXT,
    EntId INTEGER,
    ProtocolVersion INTEGER,
    ClientVersion INTEGER,
    LoginTime TEXT,
    PersonGroupVer INTEGER,
    PersonVer INTEGER,
    DepartmentVersion INTEGER,
    ContactVersion INTEGER,
    DeptContactVersion INTEGER,
    SyncFlag_Con INTEGER,
    SyncFlag_Dept INTEGER,
    SyncFlag_DeptCon INTEGER,
    IsCloseAudio TEXT,
    IsCloseNoticeAudio TEXT,
    Reminder TEXT,
    peeling TEXT,
    CutImg TEXT,
    ChangeSend TEXT,
    FilePath TEXT
);

-- 每个会话的免打扰（Disturb）和托盘闪烁（Flash）开关，以及置顶（IsTop：服务器同步来的置顶在本地还没有这个会话时也记得）
CREATE TABLE IF NOT EXISTS ConversationSet (
    BelongContact INTEGER,
    ConversationId TEXT,
    Disturb TEXT,
    Flash TEXT,
    IsTop INTEGER
);

-- 服务器设置（SetUp 窗口）
CREATE TABLE IF NOT EXISTS SetUp (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Address TEXT,
    Port TEXT
);

-- 通讯录：联系人
CREATE TABLE IF NOT EXISTS Contact (
    BelongContact INTEGER,
    ContactId INTEGER,
    Name TEXT,
    Phone TEXT,
    Tel TEXT,
    Email TEXT,
    Sex TEXT,
    Position TEXT,
    DeptId INTEGER,
    Sort INTEGER,
    FirstNamePy TEXT,
    FullNamePy TEXT,
    IsExistsPhoto INTEGER,
    Photo BLOB,
    viewLev TEXT,
    openLev TEXT,
    KHstatus TEXT,
    ExtInfo TEXT,
    Version INTEGER
);

-- 通讯录：部门（Id -1 = 未分配）
CREATE TABLE IF NOT EXISTS Department (
    BelongContact INTEGER,
    Id INTEGER,
    ParentId INTEGER,
    DeptName TEXT,
    DeptAllName TEXT,
    Sort INTEGER,
    Version INTEGER
);

-- 通讯录：部门与联系人的关系
CREATE TABLE IF NOT EXISTS DeptsWithCon (
    BelongContact INTEGER,
    contactId INTEGER,
    deptId INTEGER,
    position TEXT,
    sort INTEGER
);

-- 会话（单聊 "小id_大id"、讨论组、固定群、系统会话 "-1" 等）
CREATE TABLE IF NOT EXISTS MsgChat (
    BelongContact INTEGER,
    ConversationId TEXT,
    ConversationIdNew TEXT,
    Name TEXT,
    Members TEXT,
    Type INTEGER,
    ManagerId INTEGER,
    NameType INTEGER,
    IsStaticGroup INTEGER,
    MsgToken INTEGER,
    IsTop INTEGER,
    IsDeleteCon INTEGER,
    CreateTime TEXT
);

-- 最近会话列表：每个会话一行，带最后一条消息
CREATE TABLE IF NOT EXISTS ChatRe (
    BelongContact INTEGER,
    BelongName TEXT,
    ConversationId TEXT,
    Name TEXT,
    Members TEXT,
    NameType INTEGER,
    ManagerId INTEGER,
    IsStaticGroup INTEGER,
    IsTop INTEGER,
    Disturb TEXT,
    IsDeleteCon INTEGER,
    Type TEXT,
    Text TEXT,
    SpeakerId TEXT,
    OccureTime TEXT,
    msgid TEXT,
    model INTEGER
);

-- 聊天记录（Content = 序列化的 ChatBoxContent）
CREATE TABLE IF NOT EXISTS MsgRecord (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    BelongContact INTEGER,
    ConversationId TEXT,
    SpeakerId TEXT,
    Type TEXT,
    Content BLOB,
    OccureTime TEXT,
    Text TEXT,
    msgid TEXT,
    model INTEGER,
    AudioIsRead TEXT,
    sourceid INTEGER,
    IsRead TEXT
);

-- 消息已读状态（sendId = 读/未读的那个人）
CREATE TABLE IF NOT EXISTS ReadStatus (
    BelongContact INTEGER,
    conversationId TEXT,
    msgId TEXT,
    sendId TEXT,
    recipientIds TEXT,
    isReaded TEXT,
    reciveTime TEXT
);

-- 拼音搜索行：会话的每个成员一行（Type "0" 单聊 "1" 讨论组 "2" 固定群）
CREATE TABLE IF NOT EXISTS ChatContacts (
    BelongContact INTEGER,
    ConversationId TEXT,
    ContactId TEXT,
    NamePyFirst TEXT,
    NamePyFull TEXT,
    ChatPyFirstName TEXT,
    ChatPyFullName TEXT,
    Type TEXT,
    ChineseName TEXT,
    ChineseGroupName TEXT
);

-- 固定群
CREATE TABLE IF NOT EXISTS StaticGroup (
    BelongContact INTEGER,
    groupId INTEGER,
    groupName TEXT,
    managerId INTEGER,
    createTime TEXT
);

-- 固定群成员
CREATE TABLE IF NOT EXISTS GroupPeo (
    BelongContact INTEGER,
    groupId INTEGER,
    contactId INTEGER
);

-- 打卡提醒设置
CREATE TABLE IF NOT EXISTS Punch (
    BelongContact INTEGER,
    oneStartTime TEXT,
    twoEndTime TEXT,
    TXBeginStatus TEXT,
    TXEndStatus TEXT
);
